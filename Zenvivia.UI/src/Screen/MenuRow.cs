/*
 * Closes the menu, then runs the row's command if allowed, and marks the click handled.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Zenvivia.UI.Screen;

internal static class MenuRow
{
    public static void Choose(Button row, RoutedEventArgs e, Action close)
    {
        // Command and parameter are read before close() runs.
        var cmd = row.Command;
        var param = row.CommandParameter;
        close();
        if (cmd is not null && cmd.CanExecute(param))
            cmd.Execute(param);
        e.Handled = true;
    }
}
