using Avalonia.Controls;
using Avalonia.Interactivity;
using Zenvivia.UI.Activity;

namespace Zenvivia.UI.Local;

/// <summary>
/// Карточка запроса разрешения: что машина хочет сделать и где, и ответы — один раз, всегда в
/// этой папке, больше не спрашивать или отказ.
/// </summary>
public partial class PermissionRequestCard : UserControl
{
    public PermissionRequestCard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// If DataContext is null or not a PermissionPrompt, a click does nothing.
    /// </summary>
    private void Answer(PermissionDecision decision) => (DataContext as PermissionPrompt)?.Decide(decision);

    private void OnAllowOnce(object? sender, RoutedEventArgs e) => Answer(PermissionDecision.AllowOnce);

    private void OnAllowAlways(object? sender, RoutedEventArgs e) => Answer(PermissionDecision.AllowAlwaysInFolder);

    private void OnStopAsking(object? sender, RoutedEventArgs e) => Answer(PermissionDecision.StopAsking);

    private void OnDeny(object? sender, RoutedEventArgs e) => Answer(PermissionDecision.Deny);
}
