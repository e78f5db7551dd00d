namespace Zenvivia.UI.Customization;

using System;
using Avalonia.Controls;
using Zenvivia.UI.Design;

internal static partial class EdgeInspectorPanel
{
    /// <summary>Asks once more before the link goes; only the flyout's own button deletes it.</summary>
    private static Flyout DeleteFlyout(Action onDelete) {
        var flyout = new Flyout();
        var confirm = Ui.Button("Удалить", "danger", () => {
            flyout.Hide();
            onDelete();
        });
        flyout.Content = Ui.Stack(12, Ui.Text("Удалить связь между шагами?", "label", "Text", wrap: true), confirm);
        return flyout;
    }
}
