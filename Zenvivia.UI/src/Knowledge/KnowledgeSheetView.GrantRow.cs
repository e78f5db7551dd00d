/*
 * Builds the control tree that shows one GrantRow: a DockPanel with a remove button, a level menu
 * and a level label on its right edge, and a title and subtitle stack filling the remaining width.
 * Every shown value and state comes from bindings to GrantRow properties, so the tree holds no row
 * data until the host assigns a row as its DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Zenvivia.Core.Knowledge;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;
using Zenvivia.UI.Kit.Menus;

namespace Zenvivia.UI.Knowledge;

public partial class KnowledgeSheetView : UserControl
{
    /// <summary>
    /// The lambda ignores its item and name-scope arguments. Each call builds a new tree, and its
    /// path-only bindings resolve against whichever GrantRow becomes the DataContext.
    /// </summary>
    internal static readonly FuncDataTemplate<GrantRow> GrantRowTemplate = new((_, _) => BuildGrantRow());

    private static Control BuildGrantRow()
    {
        var root = new DockPanel
        {
            Margin = new Thickness(12, 0, 12, 0),
            MinHeight = 48,
        };

        var remove = new IconButton
        {
            Symbol = "trash",
            Margin = new Thickness(12, 0, 0, 0),
        };
        // Right-docked children stack inward in the order they are added, so the trash button is
        // outermost and the menu and label sit to its left.
        DockPanel.SetDock(remove, Dock.Right);
        remove.Bind(IconButton.HelpProperty, new Binding(nameof(GrantRow.RemoveHelp)));
        remove.Bind(Button.CommandProperty, new Binding(nameof(GrantRow.RemoveCommand)));
        // CanEdit turns off both the remove button and the level menu.
        remove.Bind(InputElement.IsEnabledProperty, new Binding(nameof(GrantRow.CanEdit)));
        root.Children.Add(remove);

        var levelMenu = new SelectMenu
        {
            Margin = new Thickness(12, 0, 0, 0),
        };
        DockPanel.SetDock(levelMenu, Dock.Right);
        levelMenu.Bind(SelectMenu.LabelProperty, new Binding(nameof(GrantRow.LevelLabel)));
        levelMenu.Bind(SelectMenu.OptionsProperty, new Binding(nameof(GrantRow.LevelOptions)));
        levelMenu.Bind(SelectMenu.SelectionProperty, new Binding(nameof(GrantRow.Level)));
        levelMenu.Bind(InputElement.IsEnabledProperty, new Binding(nameof(GrantRow.CanEdit)));
        // ShowLevelMenu and ShowLevelText are bound separately, each controlling whether its own
        // control is visible.
        levelMenu.Bind(Visual.IsVisibleProperty, new Binding(nameof(GrantRow.ShowLevelMenu)));
        root.Children.Add(levelMenu);

        var levelText = new TextBlock
        {
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(levelText, Dock.Right);
        levelText.Classes.Add("label");
        levelText.Classes.Add("secondary");
        levelText.Bind(TextBlock.TextProperty, new Binding(nameof(GrantRow.LevelText)));
        levelText.Bind(Visual.IsVisibleProperty, new Binding(nameof(GrantRow.ShowLevelText)));
        root.Children.Add(levelText);

        var details = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var title = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Classes.Add("labelStrong");
        title.Bind(TextBlock.TextProperty, new Binding(nameof(GrantRow.Title)));
        // Foreground follows the Nk.Text resource through an observable, so the colour changes
        // when that resource changes.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("Nk.Text"));
        details.Children.Add(title);

        var subtitle = new TextBlock();
        subtitle.Classes.Add("caption");
        subtitle.Classes.Add("secondary");
        subtitle.Bind(TextBlock.TextProperty, new Binding(nameof(GrantRow.Subtitle)));
        details.Children.Add(subtitle);

        // Added last, so the DockPanel's default last-child fill gives the details the width left
        // after the right-docked controls.
        root.Children.Add(details);

        return root;
    }
}
