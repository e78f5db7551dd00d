using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Zenvivia.UI.Shell;

/// <summary>
/// Sidebar column of the shell: the pinned group sits at the bottom with its own
/// scroll and a capped height (half the column), the grouped entries fill the
/// rest with scroll.
/// </summary>
public partial class SidebarView : UserControl
{
    private const double PinnedShare = 0.5;

    public SidebarView()
    {
        InitializeComponent();
        // Recomputed on every resize so the pinned group never takes more than half the column; a
        // 700-pixel column caps it at 350.
        Column.SizeChanged += (_, _) =>
            Pinned.MaxHeight = Math.Max(0, Column.Bounds.Height * PinnedShare);
    }

    private void OnEntryClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: SidebarEntry entry }
            && DataContext is ShellViewModel shell)
            shell.Select(entry);
    }

    private void OnEntryMenu(object? sender, ContextRequestedEventArgs e)
    {
        // Only chat entries get a menu; for other entries the request stays unhandled.
        if (sender is not Button { DataContext: SidebarEntry entry } || !entry.IsChat
            || DataContext is not ShellViewModel shell) return;

        var rename = new MenuItem { Header = entry.IsPinned ? "Открепить" : "Закрепить" };
        rename.Click += (_, _) => shell.TogglePin(entry);
        var delete = new MenuItem { Header = "Удалить…" };
        delete.Click += (_, _) => shell.AskToDelete(entry);
        new MenuFlyout { Items = { rename, new Separator(), delete } }.ShowAt(sender as Button, true);
        // Keeps the request from bubbling up to an ancestor's context menu.
        e.Handled = true;
    }
}
