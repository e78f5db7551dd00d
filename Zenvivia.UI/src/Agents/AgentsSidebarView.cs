using Avalonia.Controls;
using Zenvivia.Core.Agents;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Agents;

/// <summary>
/// The agents sidebar: the catalogue and "create", then the loaded agents by catalogue group, the
/// open one highlighted.
/// </summary>
public sealed class AgentsSidebarView : AgentsLiveView
{
    private protected override Control Build(AgentsModel model, Live live)
    {
        var catalog = new SidebarItem { Title = "Все агенты", Symbol = "person.2", Command = new Design.Command(() => model.LeaveThen(model.ShowCatalog)) }
            .Bind(live, item => item.IsSelected = model.Route.Kind == RouteKind.Catalog);
        var create = new SidebarItem { Title = "Создать агента", Symbol = "square.and.pencil", Command = new Design.Command(model.StartCreating) }
            .Visible(live, () => model.CanCreateAgents);
        var groups = Ui.Each(Ui.V(12), live, () => System.Enum.GetValues<AgentCatalogScope>().Where(scope => model.Group(scope).Value is { Count: > 0 }),
            scope => scope.ToString(), (scope, group) => Group(model, scope, group()));
        return new SidebarColumn { Header = { Ui.V(2, catalog, create) }, Rows = { groups } };
    }

    private static Control Group(AgentsModel model, Live live, AgentCatalogScope scope)
    {
        var label = new SidebarGroupLabel { Title = CatalogCopy.GroupTitle(scope) }
            .Bind(live, label => label.Count = model.Group(scope).Value?.Count ?? 0);
        var rows = Ui.Each(Ui.V(2), live, () => model.Group(scope).Value ?? [], item => item.Id, (row, item) =>
            new SidebarItem { Symbol = AgentsIcons.Symbol(AgentIcon.Resolve(item().Agent.Icon).Symbol) }.Bind(row, button =>
            {
                button.Title = item().Agent.Name;
                button.IsSelected = model.Route.AgentId == item().Id;
                button.Command = new Design.Command(() => model.LeaveThen(() => model.ShowAgent(item().Id)));
            }));
        return Ui.V(2, label, rows);
    }
}
