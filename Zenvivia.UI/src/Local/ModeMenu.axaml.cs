/*
 * Code-behind whose mode button opens a flyout built from the bound ComposerLocalWork's ModeMenu,
 * storing the shown flyout in Menu.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Zenvivia.UI.Local;

public partial class ModeMenu : UserControl
{
    internal MenuFlyout Menu { get; private set; } = null!;

    public ModeMenu()
    {
        InitializeComponent();
    }

    private void OnModeClick(object? sender, RoutedEventArgs e)
    {
        // With any other DataContext, Menu keeps its previous value, which stays null until the
        // first such click.
        if (DataContext is ComposerLocalWork work)
            Menu = StripMenu.Show(ModeButton, work.ModeMenu, PlacementMode.TopEdgeAlignedLeft);
    }
}
