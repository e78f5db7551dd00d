using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.Core.Agents;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Agents;

/// <summary>
/// The agents section: the screen of the current route, the sheets opened over it (creating an
/// agent, the settings sheets, the trigger form and its confirmations) and the toast notice. The
/// section hands its window to the model as the desktop for the clipboard, links and the file picker.
/// </summary>
public sealed class AgentsSectionView : AgentsLiveView
{
    private protected override Control Build(AgentsModel model, Live live)
    {
        model.Desktop = new WindowDesktop(this);
        // A new home or settings model gets a new screen, even on the same route.
        var screen = Ui.Switch(live, () => (model.Route, model.Home, model.Settings), (key, scope) => key.Route.Kind switch
        {
            RouteKind.Home when key.Home is { } home => HomeView.Build(home, scope),
            RouteKind.Settings when key.Settings is { } settings => SettingsView.Build(settings, scope),
            RouteKind.Catalog => CatalogView.Build(model, scope),
            _ => null,
        });
        var form = Layer(live, () => model.Creation ?? (object?)model.Settings?.Triggers.Form, (open, scope) => open switch
        {
            CreateAgentModel creation => CatalogView.CreateSheet(creation, scope, () => model.Creation = null),
            TriggerFormModel trigger => TriggerFormView.Build(trigger, scope),
            _ => null,
        });
        // Confirmations open over the form they belong to.
        var confirm = Layer(live, () => (object?)model.Settings?.Triggers.Form?.Sheet ?? model.Settings?.Sheet, (open, scope) => open switch
        {
            TriggerSheet sheet when model.Settings?.Triggers.Form is { } trigger => TriggerFormView.Sheet(trigger, sheet, scope),
            SettingsSheet sheet when model.Settings is { } settings => SettingsView.Sheet(settings, sheet, scope),
            _ => null,
        });
        var notice = Ui.Switch(live, () => model.Notice, (shown, scope) => shown is null ? null : Toast(model, shown));
        notice.HorizontalAlignment = HorizontalAlignment.Center;
        notice.VerticalAlignment = VerticalAlignment.Bottom;
        return new Panel { Children = { screen, form, confirm, notice } };
    }

    /// <summary>A sheet layer: shown while the key names something to open, rebuilt when it changes.</summary>
    private static SheetHost Layer(Live live, Func<object?> key, Func<object?, Live, Control?> build)
    {
        var body = Ui.Switch(live, key, build);
        return new SheetHost { Content = body }.Bind(live, host => host.IsVisible = body.Child is not null);
    }

    private static Control Toast(AgentsModel model, AgentsNotice notice)
    {
        var close = Ui.IconPress("xmark", "Закрыть уведомление", model.DismissNotice);
        var text = Ui.Text("label", notice.Text, notice.Tone == AgentTone.Danger ? "Nk.Danger" : "Nk.Text");
        text.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        text.VerticalAlignment = VerticalAlignment.Center;
        return Ui.Margin(new Border
        {
            Classes = { "card", "toast" },
            MaxWidth = 480,
            Padding = new Avalonia.Thickness(16, 10),
            Child = Ui.H(12, text, close),
        }, 0, 0, 0, 24);
    }
}
