/*
 * Shows the menu of the clicked row when a context menu is requested on it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Knowledge;

public partial class BasesListView : UserControl
{
    public BasesListView() => InitializeComponent();

    private void OnRowMenu(object? sender, ContextRequestedEventArgs e)
    {
        // Other senders or data contexts return early and stay unhandled.
        if (sender is not Control c || c.DataContext is not BaseRow row) return;
        KnowledgeMenus.Show(c, row.Menu, true);
        // Marking it handled stops the request from reaching parent controls.
        e.Handled = true;
    }
}
