/*
 * Code-behind that loads the control's markup and passes a rollback click to the actions of its
 * ActivityState data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Zenvivia.UI.Local;

namespace Zenvivia.UI.Activity;

/// <summary>
/// Панель «Активность»: шаги, запросы разрешений, изменения файлов.
/// </summary>
public partial class ActivityInspector : UserControl
{
    public ActivityInspector()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The click does nothing when the data context is null or is not an ActivityState.
    /// </summary>
    private void OnRollback(object? sender, RoutedEventArgs e) =>
        (DataContext as ActivityState)?.Actions.Rollback();
}
