/*
 * Groups the customization services into one record and turns workflow and skill listings into
 * SearchItem rows. The ApiClient constructor gives every API-backed service the same client, while
 * the Yandex resolver is built without one.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

public sealed record CustomizationServices(ISkillsService Skills, IObjectAccessService Access, IIntegrationsService Integrations, IPluginsService Plugins, IWorkflowsService Workflows, IYandexAccountResolver Yandex)
{
    public CustomizationServices(ApiClient api) : this(new SkillsService(api), new ObjectAccessService(api), new IntegrationsService(api), new PluginsService(api), new WorkflowsService(api), new YandexAccountService()) { }
    /// <summary>
    /// Archived scenarios, those with a non-null ArchivedAt, are left out before mapping.
    /// </summary>
    public async Task<IReadOnlyList<SearchItem>> WorkflowSearchItemsAsync(CancellationToken cancellation = default) { var scenarios = await Workflows.ListAsync(cancellation).ConfigureAwait(false); return [.. scenarios.Where(scenario => scenario.ArchivedAt is null).Select(scenario => new SearchItem(scenario.Id, scenario.Name, scenario.Description, scenario.CreatedAt))]; }
    /// <summary>
    /// A skill with an empty DisplayName falls back to Name, and its date is UpdatedAt when
    /// present, otherwise CreatedAt.
    /// </summary>
    public async Task<IReadOnlyList<SearchItem>> SkillSearchItemsAsync(CancellationToken cancellation = default) { var skills = await Skills.ListAsync(cancellation).ConfigureAwait(false); return [.. skills.Select(skill => new SearchItem(skill.Id, skill.DisplayName.Length == 0 ? skill.Name : skill.DisplayName, skill.Description, skill.UpdatedAt ?? skill.CreatedAt))]; }
}
