using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

using Zenvivia.UI.Design;

namespace Zenvivia.UI.Screen;

/// <summary>Строка над экраном: кнопка доступной программы с меню либо кнопка с подсказкой, когда программа недоступна.</summary>
public partial class ScreenStripControl : UserControl
{
    public ScreenStripControl()
    {
        // Must run before the FindControl calls below, because the named buttons exist only after
        // the markup is loaded.
        AvaloniaXamlLoader.Load(this);

        // Нажатие на пункт меню или кнопку настроек передаётся в MenuRow вместе со способом закрыть меню строки.
        foreach (var name in new[] { "ToggleRow", "SettingsRow", "OpenSettingsButton" })
        {
            // A name that isn't found is skipped rather than causing an error.
            if (this.FindControl<Button>(name) is { } row)
                row.Click += (_, e) => MenuRow.Choose(row, e, CloseMenus);
        }
    }

    // Закрывает меню обеих кнопок строки.
    private void CloseMenus()
    {
        this.FindControl<Button>("AvailableButton")?.Flyout?.Hide();
        this.FindControl<Button>("UnavailableButton")?.Flyout?.Hide();
    }
}
