/*
 * Code-behind for a folder settings tab: tab-wide actions go to the SettingsTabsModel in
 * DataContext, and per-row actions go to the FolderRowItem bound to the clicked control.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Zenvivia.UI.Settings.Tabs;

public partial class FolderSettingsView : UserControl
{
    /// <summary>
    /// Поповер режимов текущей строки.
    /// </summary>
    internal MenuFlyout? Menu { get; private set; }

    public FolderSettingsView()
    {
        // InitializeComponent must run first so ChatCommandsSwitch exists before its handler is
        // attached.
        InitializeComponent();

        // Переключатель не привязан к строке: он на самой вкладке.
        ChatCommandsSwitch.Toggled += (_, isOn) =>
            (DataContext as SettingsTabsModel)?.SetChatCommands(isOn);
    }

    private void OnAddFolderClick(object? sender, RoutedEventArgs e)
    {
        (DataContext as SettingsTabsModel)?.AddFolder();
    }

    private void OnModeClick(object? sender, RoutedEventArgs e)
    {
        // Clicks from controls not bound to a FolderRowItem are ignored and leave Menu unchanged.
        if (sender is not Button button
            || button.DataContext is not FolderRowItem row)
            return;

        // Stores the returned flyout in Menu, replacing any earlier one.
        Menu = Local.StripMenu.Show(button, row.ModeMenu, PlacementMode.BottomEdgeAlignedRight);
    }

    private void OnNetworkToggled(object? sender, bool isAllowed)
    {
        if (sender is Local.FlatSwitch { DataContext: FolderRowItem row })
            row.SetNetwork(isAllowed);
    }

    private void OnRemoveClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: FolderRowItem row })
            row.Remove();
    }
}
