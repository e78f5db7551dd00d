/*
 * Builds the inline settings panel for one selected workflow link, identified by its key in the
 * scenario model. Header, condition picker and delete button all read or change that link through
 * the model, and the title and picker refresh when the model changes. Closing only calls the
 * caller's onClose, and deleting calls the model's RemoveLink. NodeInspectorPanel.Frame wraps the
 * header and body.
 */
namespace Zenvivia.UI.Customization;

using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

/// <summary>Inline configuration for a selected workflow connection.</summary>
internal static partial class EdgeInspectorPanel
{
    /// <summary>Creates link settings with an explicit delete action.</summary>
    public static Control Create(ScenarioModel model, string linkKey, Action onClose) {
        // Recomputed on each model change; if the link or either end node is missing, that side
        // shows "—" instead of failing.
        var title = Reactive.Watch(Ui.Text(null, "labelStrong"), model, block => {
            var link = model.Graph?.Link(linkKey);
            var source = link is null ? null : model.Graph?.Node(link.Source);
            var target = link is null ? null : model.Graph?.Node(link.Target);
            block.Text = $"{source?.DisplayTitle ?? "—"} → {target?.DisplayTitle ?? "—"}";
        });
        var header = Ui.Stack(1, title, Ui.Text("Связь", "caption", "TextSecondary", false, false, 0));
        header.VerticalAlignment = VerticalAlignment.Center;
        var clear = new IconButton { Symbol = "xmark", Help = "Закрыть настройки связи", Command = new Command(onClose) };
        var top = new DockPanel { Margin = new Thickness(16, 12) };
        top.Children.Add(Ui.Margin(Ui.Dock(CanvasTones.Chip("arrow.triangle.branch", null), Dock.Left), 0, 0, 12, 0));
        top.Children.Add(Ui.Margin(Ui.Dock(clear, Dock.Right), 8, 0, 0, 0));
        top.Children.Add(header);

        // The no-op action is discarded when Command is cleared, so a click only opens the
        // confirmation flyout and removal happens there.
        var delete = Ui.Button("Удалить связь", "secondary", () => { });
        delete.HorizontalAlignment = HorizontalAlignment.Left;
        delete.Command = null;
        delete.Flyout = DeleteFlyout(() => model.RemoveLink(linkKey));

        // The key joins each option as Port:Taken, for example "a:True|b:False", so the picker is
        // rebuilt only when the set of ports or their taken state changes.
        var port = Region.Keyed(model, () => string.Join("|", model.PortOptions(linkKey).Select(option => $"{option.Port}:{option.Taken}")), _ => {
            var options = model.PortOptions(linkKey);
            if (options.Count == 0) {
                return Parts.InlineNote("Следующий шаг выполняется после исходного.");
            }
            var select = new MenuField {
                Options = [.. options.Select(option => new MenuOption(option.Port, option.Name, option.Taken))],
                AccessibilityLabel = "Условие связи",
                OnSelect = value => model.SetPort(linkKey, value)
            };
            // Keeps the shown selection matched to the link's current port on model changes
            // without rebuilding the region.
            var field = Reactive.Watch(select, model, item => item.Selection = model.Graph?.Link(linkKey)?.Port);
            // The extra note appears only when at least one option is marked taken.
            if (options.Any(option => option.Taken)) {
                return Ui.Stack(16, new FormField { Label = "Условие связи", Content = field }, Parts.InlineNote("Условия, уже занятые другими связями, недоступны."));
            }
            return Ui.Stack(16, new FormField { Label = "Условие связи", Content = field });
        });
        var body = Ui.Stack(16, port, Parts.InlineNote("Чтобы перенести связь, потяните за ручку на её конце к другому шагу."), delete);
        body.Margin = new Thickness(16);
        return NodeInspectorPanel.Frame(top, body, "Настройки выбранной связи");
    }
}
