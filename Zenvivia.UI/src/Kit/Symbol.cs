using Avalonia;
using Avalonia.Controls;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Kit;

/// <summary>Attached symbol name: set on an <see cref="Icon"/>, it picks the glyph through <see cref="KitIcons"/>.</summary>
public sealed class Symbol
{
    public static readonly AttachedProperty<string?> NameProperty =
        AvaloniaProperty.RegisterAttached<Symbol, Control, string?>("Name");

    static Symbol() =>
        NameProperty.Changed.AddClassHandler<Icon>((icon, change) => KitIcons.Apply(icon, change.NewValue as string));

    private Symbol()
    {
    }

    public static string? GetName(Control control) => control.GetValue(NameProperty);

    public static void SetName(Control control, string? value) => control.SetValue(NameProperty, value);
}
