using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

/// <summary>
/// The sheets a screen can open above itself: a host whose sheet is rebuilt from
/// its producer rather than patched in place, and the arrangement of screen and
/// host — so a close leaves nothing behind.
/// </summary>
internal static class SheetLayer
{
    /// <summary>A host whose sheet is rebuilt when the key changes and removed while the key is null.</summary>
    public static SheetHost For(INotifyPropertyChanged source, Func<object?> key, Func<Control> build) =>
        For([source], key, build);

    /// <summary>As <see cref="For(INotifyPropertyChanged,Func{object?},Func{Control})"/>, for keys that depend on more than one producer.</summary>
    public static SheetHost For(IReadOnlyList<INotifyPropertyChanged> sources, Func<object?> key,
        Func<Control> build)
    {
        object? shown = null;
        return new SheetHost().Watch(sources, host =>
        {
            var next = key();
            // Rebuilds also when the key is unchanged but the content disagrees with it, such as
            // content cleared from outside. Keys compare with object.Equals, so boxed values
            // compare by value.
            if (Equals(shown, next) && (next == null) == (host.Content == null)) return;
            shown = next;
            // The builder receives no key: it reads the current state itself when the key turns
            // non-null or changes.
            host.Content = next == null ? null : build();
        });
    }

    /// <summary>The arrangement every screen shares: the level, then the host above it.</summary>
    public static Panel Over(Control screen, SheetHost sheets) => new() { Children = { screen, sheets } };

    /// <summary>
    /// Shows a sheet by itself. The Border fills the host with the surface color, hiding whatever
    /// lies beneath, while the sheet stays centered at its natural size.
    /// </summary>
    public static Control Alone(Control sheet)
    {
        sheet.HorizontalAlignment = HorizontalAlignment.Center;
        sheet.VerticalAlignment = VerticalAlignment.Center;
        return new Border { Child = sheet }.Res(Border.BackgroundProperty, "Surface");
    }
}
