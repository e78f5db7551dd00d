/*
 * Avalonia code-behind that forwards a click to RevealJournal on the control's SettingsTabsModel
 * data context.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Zenvivia.UI.Settings.Tabs;

public partial class JournalSettingsView : UserControl
{
    public JournalSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// When DataContext is null or another type, the as-cast yields null and the click is ignored.
    /// </summary>
    private void OnRevealClick(object? sender, RoutedEventArgs e)
    {
        (DataContext as SettingsTabsModel)?.RevealJournal();
    }
}
