using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Zenvivia.UI.Local;

/// <summary>
/// Карточка запроса системного разрешения (design.md 5.17): заголовок
/// «Разрешение Windows» с глифом щита 14 Warning, кнопки primary и
/// «Не сейчас» secondary.
/// </summary>
public partial class SystemPermissionCard : UserControl
{
    public SystemPermissionCard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// If DataContext is null or not a SystemPermissionPrompt, either button click does nothing.
    /// </summary>
    private void OnRequest(object? sender, RoutedEventArgs e)
    {
        (DataContext as Activity.SystemPermissionPrompt)?.Request();
    }

    private void OnDismiss(object? sender, RoutedEventArgs e)
    {
        (DataContext as Activity.SystemPermissionPrompt)?.Dismiss();
    }
}
