using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Zenvivia.UI.Shell;

/// <summary>
/// Клик по пиктограмме раздела в Rail → переключение
/// контента справа.
/// </summary>
public partial class RailView : UserControl
{
    public RailView() => InitializeComponent();

    private void OnRailClick(object? sender, RoutedEventArgs e)
    {
        // Each templated button's DataContext is its RailItem; the view's is ShellViewModel;
        // otherwise nothing happens.
        if (sender is Button { DataContext: RailItem item }
            && DataContext is ShellViewModel vm)
        {
            vm.SelectRail(item);
        }
    }
}
