using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Zenvivia.UI.MenuBar;

/// <summary>
/// Панель строки меню. Показывает статус, запросы разрешений, текущие
/// действия агента и три быстрых действия.
/// </summary>
public partial class MenuBarPanel : UserControl
{
    public MenuBarPanel() => InitializeComponent();

    /// <summary>
    /// Null until DataContext is a MenuBarPanelModel, and clicks do nothing until then.
    /// </summary>
    private MenuBarPanelModel? Model => DataContext as MenuBarPanelModel;

    /// <summary>
    /// These handler names must match the Click attributes in the markup.
    /// </summary>
    private void OnStopClick(object? sender, RoutedEventArgs e) => Model?.StopAll();
    private void OnOpenClick(object? sender, RoutedEventArgs e) => Model?.OpenWindow();
    private void OnQuickInputClick(object? sender, RoutedEventArgs e) => Model?.QuickInput();
    private void OnQuitClick(object? sender, RoutedEventArgs e) => Model?.Quit();
}
