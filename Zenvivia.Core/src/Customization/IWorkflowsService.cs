using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

/// <summary>Workflow scenarios: the list, versions and graph, publishing, the node library, runs,
/// and the catalogs the graph editor picks from.</summary>
public interface IWorkflowsService
{
    Task<IReadOnlyList<WorkflowScenario>> ListAsync(CancellationToken cancellation = default);

    Task<WorkflowScenario> CreateAsync(string name, string description, CancellationToken cancellation = default);

    Task<WorkflowDetail> DetailAsync(string id, CancellationToken cancellation = default);

    Task<WorkflowVersion> SaveStepsAsync(string id, IReadOnlyList<WorkflowStep> steps, IReadOnlyList<WorkflowVariable> variables, CancellationToken cancellation = default);

    /// <summary>A stale <paramref name="baseStateId"/> is refused unless <paramref name="overwrite"/> is set.</summary>
    Task<WorkflowState> SaveGraphAsync(string id, WorkflowGraph graph, string baseStateId, bool overwrite, CancellationToken cancellation = default);

    Task<WorkflowScenario> PublishAsync(string id, CancellationToken cancellation = default);

    Task<WorkflowScenario> UnpublishAsync(string id, CancellationToken cancellation = default);

    Task<WorkflowDetail> RestoreAsync(string id, string stateId, CancellationToken cancellation = default);

    Task<IReadOnlyList<WorkflowLibraryNode>> LibraryNodesAsync(CancellationToken cancellation = default);

    Task<WorkflowLibraryNode> CreateLibraryNodeAsync(string kind, string title, JsonNode? config, CancellationToken cancellation = default);

    Task<WorkflowLibraryNode> UpdateLibraryNodeAsync(string id, string title, JsonNode? config, CancellationToken cancellation = default);

    Task DeleteLibraryNodeAsync(string id, CancellationToken cancellation = default);

    Task<IReadOnlyList<WorkflowRun>> RunsAsync(string id, WorkflowRunFilters filters, CancellationToken cancellation = default);

    Task<WorkflowRunCard> RunAsync(string id, string runId, CancellationToken cancellation = default);

    Task<WorkflowRunNodeCard> RunNodeAsync(string id, string runId, string nodeId, CancellationToken cancellation = default);

    Task<IReadOnlyList<WorkflowTrigger>> TriggersAsync(string scenarioId, CancellationToken cancellation = default);

    Task<IReadOnlyList<ResourceOption>> ToolsetsAsync(CancellationToken cancellation = default);

    Task<IReadOnlyList<ResourceOption>> PlannerSkillsAsync(CancellationToken cancellation = default);

    Task<IReadOnlyList<ResourceOption>> AgentsAsync(CancellationToken cancellation = default);

    Task<IReadOnlyList<ResourceOption>> DocumentsAsync(CancellationToken cancellation = default);

    Task<IReadOnlyList<ResourceOption>> KnowledgeBasesAsync(CancellationToken cancellation = default);
}
