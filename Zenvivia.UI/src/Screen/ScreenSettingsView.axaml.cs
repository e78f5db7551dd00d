using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Zenvivia.UI.Screen;

namespace Zenvivia.UI.Screen;

/// <summary>
/// Settings panel body for Screenshot: a master switch, per-app selectors ticked
/// from currently-running apps, and a default detail level. The
/// chrome (theme, pages) is composed in <see cref="SettingsPanelView"/>.
/// </summary>
public partial class ScreenSettingsView : UserControl
{
    public ScreenSettingsView()
    {
        InitializeComponent();
    }

    private static void OnMenuRowClick(object? sender, RoutedEventArgs e)
    {
        // Only Button senders are handled; any other sender returns without touching the event.
        if (sender is not Button row) return;
        // Closing is passed as a callback rather than run here, so MenuRow.Choose decides when it
        // happens.
        MenuRow.Choose(row, e, () =>
        {
            // Close the host Popup, if any (the preview menus live in one).
            var popup = row.FindLogicalAncestorOfType<Avalonia.Controls.Primitives.Popup>();
            popup?.Close();
        });
    }
}
