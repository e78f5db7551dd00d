/*
 * Builds the row control for each ScreenCandidateRowModel item in code rather than markup. A
 * Border with only a bottom edge holds a DockPanel: the add button and the lock are on the right,
 * a window icon is on the left, and the name and reason texts take the remaining width. All
 * content comes from bindings against the row's DataContext, with candidate state under the
 * Candidate path. Brushes come from theme resources by key through BindResource.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Screen;

public partial class ScreenSettingsView
{
    /// <summary>
    /// Строка кандидата на захват: иконка окна, название и причина; кнопка «Добавить», если добавить можно,
    /// иначе — замок.
    /// </summary>
    public static readonly FuncDataTemplate<ScreenCandidateRowModel> CandidateRowTemplate =
        new((_, _) => BuildCandidateRow());

    /// <summary>
    /// The template lambda discards the item and the name scope, so every call builds the same
    /// fresh tree and the bindings resolve later against whatever DataContext the host assigns.
    /// </summary>
    private static Control BuildCandidateRow()
    {
        // Only the bottom edge has thickness, so stacked rows share a single hairline; MinHeight
        // lets a row grow when the reason text wraps.
        var root = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 0, 14, 0),
            MinHeight = 48,
        };
        BindResource(root, Border.BorderBrushProperty, "Nk.Hairline");

        // DockPanel lays out children in the order they are added, and the last one (texts) fills
        // what remains, so the order of the Add calls below sets the layout.
        var dock = new DockPanel();
        root.Child = dock;

        var add = new Button
        {
            Content = "Добавить",
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(add, Dock.Right);
        add.Classes.Add("secondary");
        // CanAdd and Name are read through Candidate, while AddCommand and AddHelp are read from
        // the row model itself.
        add.Bind(Visual.IsVisibleProperty, new Binding("Candidate.CanAdd"));
        add.Bind(Button.CommandProperty, new Binding("AddCommand"));
        // Screen readers get the AddHelp text instead of the visible button caption.
        add.Bind(AutomationProperties.NameProperty, new Binding("AddHelp"));
        dock.Children.Add(add);

        // Замок вместо кнопки, когда добавить нельзя.
        var locked = new Icon
        {
            Data = "M7 11V8a5 5 0 0 1 10 0v3 M6 11h12a1 1 0 0 1 1 1v8a1 1 0 0 1-1 1H6a1 1 0 0 1-1-1v-8a1 1 0 0 1 1-1z",
            Size = 14,
            Width = 30,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Docked right after the button, so it sits to the button's left. Only one should show,
        // since CanAdd and IsClosed are opposites.
        DockPanel.SetDock(locked, Dock.Right);
        BindResource(locked, Icon.ForegroundProperty, "Nk.TextTertiary");
        locked.Bind(Visual.IsVisibleProperty, new Binding("Candidate.IsClosed"));
        // The lock has no text, so a fixed accessible name describes it.
        AutomationProperties.SetName(locked, "Добавить нельзя");
        dock.Children.Add(locked);

        // The fixed width keeps the text column aligned in every row, whichever icon is visible.
        var iconPanel = new Panel
        {
            Width = 22,
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Both icons overlap in one Panel and the visible one is chosen by binding. If CanAdd and
        // IsClosed were ever both true, both would draw on top of each other.
        DockPanel.SetDock(iconPanel, Dock.Left);
        // The same glyph is used twice and only the brush differs, so visibility picks the
        // emphasis.
        var activeIcon = new Icon { Kind = IconKind.Window, Size = 17 };
        BindResource(activeIcon, Icon.ForegroundProperty, "Nk.TextSecondary");
        activeIcon.Bind(Visual.IsVisibleProperty, new Binding("Candidate.CanAdd"));
        iconPanel.Children.Add(activeIcon);
        var mutedIcon = new Icon { Kind = IconKind.Window, Size = 17 };
        BindResource(mutedIcon, Icon.ForegroundProperty, "Nk.TextTertiary");
        mutedIcon.Bind(Visual.IsVisibleProperty, new Binding("Candidate.IsClosed"));
        iconPanel.Children.Add(mutedIcon);
        dock.Children.Add(iconPanel);

        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
            Margin = new Thickness(0, 8, 0, 8),
        };
        // Both titles show the same name with different style classes; ellipsis trimming keeps
        // long names on one line.
        var titlePanel = new Panel();
        var strongTitle = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        strongTitle.Classes.Add("labelStrong");
        strongTitle.Bind(TextBlock.TextProperty, new Binding("Candidate.Name"));
        BindResource(strongTitle, TextBlock.ForegroundProperty, "Nk.TextStrong");
        strongTitle.Bind(Visual.IsVisibleProperty, new Binding("Candidate.CanAdd"));
        titlePanel.Children.Add(strongTitle);
        var mutedTitle = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        mutedTitle.Classes.Add("label");
        mutedTitle.Bind(TextBlock.TextProperty, new Binding("Candidate.Name"));
        BindResource(mutedTitle, TextBlock.ForegroundProperty, "Nk.TextTertiary");
        mutedTitle.Bind(Visual.IsVisibleProperty, new Binding("Candidate.IsClosed"));
        titlePanel.Children.Add(mutedTitle);
        texts.Children.Add(titlePanel);

        // The reason wraps rather than trims, so the whole remark stays readable.
        var reason = new TextBlock { TextWrapping = TextWrapping.Wrap };
        reason.Classes.Add("caption");
        reason.Classes.Add("tertiary");
        reason.Bind(TextBlock.TextProperty, new Binding("Candidate.Remark"));
        reason.Bind(Visual.IsVisibleProperty, new Binding("Candidate.IsClosed"));
        texts.Children.Add(reason);
        dock.Children.Add(texts);

        return root;
    }

    /// <summary>
    /// GetResourceObservable emits the current value for the key and emits again when the resource
    /// changes, so bound brushes follow theme switches.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));
}
