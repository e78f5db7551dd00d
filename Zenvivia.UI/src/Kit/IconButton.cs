using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input.Platform;

namespace Zenvivia.UI.Kit;

/// <summary>
/// Кнопка только со значком. Без <see cref="Help" /> у неё не было бы имени, и незрячий
/// пользователь не услышал бы, какое действие она выполняет. Текст <see cref="Help" /> идёт во всплывающую
/// подсказку и в <see cref="AutomationProperties.Name" />, а сама кнопка остаётся обычной кнопкой, чтобы Enter
/// и пробел работали как у стандартной кнопки.
/// </summary>
public class IconButton : Button
{
    public static readonly StyledProperty<string?> SymbolProperty =
        AvaloniaProperty.Register<IconButton, string?>(nameof(Symbol));

    public static readonly StyledProperty<string?> HelpProperty =
        AvaloniaProperty.Register<IconButton, string?>(nameof(Help));

    static IconButton()
    {
        // A class handler keeps the tooltip and the accessible name in step with every change of
        // Help, whether it comes from a binding or a style.
        HelpProperty.Changed.AddClassHandler<IconButton, string?>((button, change) =>
        {
            var help = change.NewValue.GetValueOrDefault();
            // With null or empty help the tooltip is removed rather than shown empty. The name
            // receives the value as it is.
            ToolTip.SetTip(button, string.IsNullOrEmpty(help) ? null : help);
            AutomationProperties.SetName(button, help);
        });
    }

    public string? Symbol
    {
        get => GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    public string? Help
    {
        get => GetValue(HelpProperty);
        set => SetValue(HelpProperty, value);
    }
}
