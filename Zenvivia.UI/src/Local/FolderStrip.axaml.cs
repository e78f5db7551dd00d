/*
 * Reacts to clicks on the folder button according to the folder kind of the ComposerLocalWork data
 * context: it opens a menu, shows an explanatory tip, or asks the work to request a folder. The
 * last menu or tip shown is kept in properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Zenvivia.UI.Local;

public partial class FolderStrip : UserControl
{
    public FolderStrip() => InitializeComponent();

    /// <summary>
    /// Replaced on each Choice click; earlier menus aren't closed here.
    /// </summary>
    internal MenuFlyout? Menu { get; private set; }

    internal Flyout? Hint { get; private set; }

    private void OnFolderClick(object? sender, RoutedEventArgs e)
    {
        // Clicks do nothing until a ComposerLocalWork is the data context.
        if (DataContext is not ComposerLocalWork work)
        {
            return;
        }

        // Any other FolderKind value leaves everything unchanged.
        switch (work.FolderKind)
        {
            case FolderStripKind.Choice:
                Menu = StripMenu.Show(FolderButton, work.FolderMenu, PlacementMode.TopEdgeAlignedLeft);
                break;
            case FolderStripKind.Unavailable:
                Hint = Explain(FolderButton, work.FolderTip);
                break;
            case FolderStripKind.Empty:
                work.RequestFolder();
                break;
        }
    }

    private static Flyout Explain(Control anchor, string text)
    {
        // A fixed 280-unit width with wrapping makes long tips break across several lines.
        Flyout flyout = new()
        {
            Placement = PlacementMode.TopEdgeAlignedLeft,
            Content = new TextBlock
            {
                Text = text,
                Width = 280,
                Margin = new Thickness(12),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13
            }
        };

        // Gives the tip's presenter the "menu" style class.
        flyout.FlyoutPresenterClasses.Add("menu");
        flyout.ShowAt(anchor);
        return flyout;
    }
}
