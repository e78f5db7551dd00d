/*
 * A small ghost ellipsis button that opens a menu built from MenuEntry records. It rebuilds the
 * menu controls from Entries each time it opens. Entries with no action become separators, and
 * destructive entries take the Danger foreground.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

internal sealed record MenuEntry(string Title, System.Action? Action, bool IsDestructive = false, bool IsDisabled = false)
{
    public static MenuEntry Divider { get; } = new("", null);
    /// <summary>
    /// Any entry with a null Action counts as a divider, not only the shared Divider instance.
    /// </summary>
    public bool IsDivider => Action == null;
}

internal sealed class RowMenu : Button
{
    readonly MenuFlyout menu = new() { Placement = PlacementMode.BottomEdgeAlignedRight };

    public RowMenu(string help, params MenuEntry[] entries)
    {
        Entries = entries;
        Classes.Add("ghost");
        Width = 28;
        Height = 28;
        CornerRadius = new CornerRadius(7);
        Content = Ui.Icon("ellipsis", 16, "TextSecondary", 1.4);
        Flyout = menu;
        Ui.Tip(Ui.Named(this, help), help);
    }

    protected override void OpenFlyout()
    {
        menu.Items.Clear();
        // Rebuilt on each open, so changes to Entries after construction show up the next time the
        // menu opens.
        foreach (var control in BuildMenu()) menu.Items.Add(control);
        base.OpenFlyout();
    }

    protected override System.Type StyleKeyOverride => typeof(Button);

    public IReadOnlyList<MenuEntry> Entries { get; set; }

    static readonly StyledProperty<IBrush?> TemplatedControlForeground = TemplatedControl.ForegroundProperty;

    // A control can have only one parent, so each open builds a fresh set
    // rather than sharing controls between menus.
    public IReadOnlyList<Control> BuildMenu() => [.. Entries.Select(entry =>
    {
        if (entry.IsDivider) return (Control)new Separator();
        // Action cannot be null here, because dividers returned on the line above.
        var item = new MenuItem { Header = entry.Title, IsEnabled = !entry.IsDisabled, Command = new Command(entry.Action) };
        return entry.IsDestructive ? Ui.Res(item, TemplatedControlForeground, "Danger") : item;
    })];
}
