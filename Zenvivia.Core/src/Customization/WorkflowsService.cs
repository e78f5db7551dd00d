/*
 * Wraps an ApiClient for the workflow scenario endpoints, the reusable node library, run history
 * and the agent, file and collection pickers used while editing a workflow. Each method builds an
 * ApiRequest and sends it through Send. Most methods turn the reply into a model through a
 * FromJson reader and throw ApiException.Malformed when that reader yields null. List methods go
 * through Items, which requires a JSON array and drops entries the reader rejects. The injected
 * client is the only state, so the calls do not depend on each other's order.
 */
namespace Zenvivia.Core.Customization;

using System.Text.Json.Nodes;

public sealed class WorkflowsService : IWorkflowsService
{
    /// <summary>
    /// Set once by the constructor and used by Send for every request.
    /// </summary>
    private ApiClient api;

    private const string Root = "/api/v1/workflow/scenarios/";

    private const string Library = "/api/v1/workflow/nodes";

    public WorkflowsService(ApiClient api)
    {
        this.api = api;
    }

    /// <summary>
    /// Builds a scenario-scoped path: the id goes through ServicePaths.Segment and the suffix is
    /// appended unchanged. If Segment returns "abc", Path("abc", "/steps") is
    /// "/api/v1/workflow/scenarios/abc/steps". With the default empty suffix, the path addresses
    /// the scenario itself.
    /// </summary>
    private static string Path(string id, string suffix = "")
    {
        return WorkflowsService.Root + ServicePaths.Segment(id) + suffix;
    }

    private async Task<JsonNode?> Send(ApiRequest request, CancellationToken cancellation)
    {
        return await api.SendAsync(request, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the request and maps each array element with read. Elements for which read returns
    /// null are dropped by OfType, so the result can be shorter than the reply, and an empty array
    /// gives an empty list.
    /// </summary>
    private async Task<IReadOnlyList<T>> Items<T>(ApiRequest request, Func<JsonNode?, T?> read, CancellationToken cancellation)
    where T : class
    {
        // A null reply and a non-array reply, such as an object, both end here as
        // ApiException.Malformed.
        JsonArray? items = await Send(request, cancellation).ConfigureAwait(false) as JsonArray ?? throw ApiException.Malformed();
        List<T> output = new List<T>();
        output.AddRange(items.Select(read).OfType<T>());
        return output;
    }

    public Task<IReadOnlyList<WorkflowScenario>> ListAsync(CancellationToken cancellation = default(CancellationToken))
    {
        return this.Items<WorkflowScenario>(ApiRequest.Get(WorkflowsService.Root), (JsonNode? item) => WorkflowScenario.FromJson(item), cancellation);
    }

    public async Task<WorkflowScenario> CreateAsync(string name, string description, CancellationToken cancellation = default(CancellationToken))
    {
        var body = new JsonObject {["name"] = name, ["description"] = description};
        // The created scenario is read from the reply's "scenario" property, whereas PublishAsync
        // and UnpublishAsync read the whole reply.
        return WorkflowScenario.FromJson(Json.At(await Send(ApiRequest.Json(HttpMethod.Post, Root, body), cancellation).ConfigureAwait(false), "scenario")) ?? throw ApiException.Malformed();
    }

    public async Task<WorkflowDetail> DetailAsync(string id, CancellationToken cancellation = default(CancellationToken))
    {
        return WorkflowDetail.FromJson(await Send(ApiRequest.Get(WorkflowsService.Path(id)), cancellation).ConfigureAwait(false)) ?? throw ApiException.Malformed();
    }

    public async Task<WorkflowVersion> SaveStepsAsync(string id, IReadOnlyList<WorkflowStep> steps, IReadOnlyList<WorkflowVariable> variables, CancellationToken cancellation = default(CancellationToken))
    {
        // Steps and variables are sent as their Raw JSON, in list order, under separate keys.
        var body = new JsonObject {["steps"] = steps.Select((WorkflowStep step) => step.Raw).ToJsonArray(), ["variables"] = variables.Select((WorkflowVariable variable) => variable.Raw).ToJsonArray()};
        return WorkflowVersion.FromJson(await Send(ApiRequest.Json(HttpMethod.Put, Path(id, "/steps"), body), cancellation).ConfigureAwait(false)) ?? throw ApiException.Malformed();
    }

    public async Task<WorkflowState> SaveGraphAsync(string id, WorkflowGraph graph, string baseStateId, bool overwrite, CancellationToken cancellation = default(CancellationToken))
    {
        // base_state_id names the saved state this graph was edited from. The graph goes through
        // JsonSupport.Copy rather than being attached as graph.Raw itself.
        var body = new JsonObject {["graph"] = JsonSupport.Copy(graph.Raw), ["base_state_id"] = baseStateId};
        // The overwrite key is added only when requested. When overwrite is false the body leaves
        // it out instead of sending false.
        if (overwrite)
        {
            body["overwrite"] = true;
        }
        return WorkflowState.FromJson(await Send(ApiRequest.Json(HttpMethod.Put, Path(id, "/graph"), body), cancellation).ConfigureAwait(false)) ?? throw ApiException.Malformed();
    }

    public async Task<WorkflowScenario> PublishAsync(string id, CancellationToken cancellation = default(CancellationToken))
    {
        // Publishing is a POST with no body, and UnpublishAsync sends a DELETE to the same
        // "/publish" path.
        return WorkflowScenario.FromJson(await Send(ApiRequest.Json(HttpMethod.Post, Path(id, "/publish"), null), cancellation).ConfigureAwait(false)) ?? throw ApiException.Malformed();
    }

    public async Task<WorkflowScenario> UnpublishAsync(string id, CancellationToken cancellation = default(CancellationToken))
    {
        return WorkflowScenario.FromJson(await Send(ApiRequest.Delete(Path(id, "/publish")), cancellation).ConfigureAwait(false)) ?? throw ApiException.Malformed();
    }

    public async Task<WorkflowDetail> RestoreAsync(string id, string stateId, CancellationToken cancellation = default(CancellationToken))
    {
        // Both ids pass through ServicePaths.Segment, giving root + Segment(id) + "/history/" +
        // Segment(stateId) + "/restore". The reply is parsed as a full detail, not just a state.
        var request = ApiRequest.Json(HttpMethod.Post, Path(id, "/history/" + ServicePaths.Segment(stateId) + "/restore"), null);
        return WorkflowDetail.FromJson(await Send(request, cancellation).ConfigureAwait(false)) ?? throw ApiException.Malformed();
    }

    public Task<IReadOnlyList<WorkflowLibraryNode>> LibraryNodesAsync(CancellationToken cancellation = default(CancellationToken))
    {
        return this.Items<WorkflowLibraryNode>(ApiRequest.Get(WorkflowsService.Library), (JsonNode? item) => WorkflowLibraryNode.FromJson(item), cancellation);
    }

    public async Task<WorkflowLibraryNode> CreateLibraryNodeAsync(string kind, string title, JsonNode? config, CancellationToken cancellation = default(CancellationToken))
    {
        var body = new JsonObject {["kind"] = kind, ["title"] = title, ["config"] = JsonSupport.Copy(config)};
        return WorkflowLibraryNode.FromJson(await Send(ApiRequest.Json(HttpMethod.Post, Library, body), cancellation).ConfigureAwait(false)) ?? throw ApiException.Malformed();
    }

    public async Task<WorkflowLibraryNode> UpdateLibraryNodeAsync(string id, string title, JsonNode? config, CancellationToken cancellation = default(CancellationToken))
    {
        var body = new JsonObject {["title"] = title, ["config"] = JsonSupport.Copy(config)};
        // The literal prefix equals Library followed by "/". Only title and config are sent, so
        // kind cannot change here.
        var request = ApiRequest.Json(HttpMethod.Patch, "/api/v1/workflow/nodes/" + ServicePaths.Segment(id), body);
        return WorkflowLibraryNode.FromJson(await Send(request, cancellation).ConfigureAwait(false)) ?? throw ApiException.Malformed();
    }

    public async Task DeleteLibraryNodeAsync(string id, CancellationToken cancellation = default(CancellationToken))
    {
        // The reply is discarded, so only failures raised by SendAsync reach the caller.
        await Send(ApiRequest.Delete("/api/v1/workflow/nodes/" + ServicePaths.Segment(id)), cancellation).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<WorkflowRun>> RunsAsync(string id, WorkflowRunFilters filters, CancellationToken cancellation = default(CancellationToken))
    {
        // The filter's Query pairs become the request's query parameters.
        var request = ApiRequest.Get(Path(id, "/runs"), filters.Query.ToArray());
        return this.Items<WorkflowRun>(request, (JsonNode? item) => WorkflowRun.FromJson(item), cancellation);
    }

    public async Task<WorkflowRunCard> RunAsync(string id, string runId, CancellationToken cancellation = default(CancellationToken))
    {
        var request = ApiRequest.Get(Path(id, "/runs/" + ServicePaths.Segment(runId)));
        return WorkflowRunCard.FromJson(await Send(request, cancellation).ConfigureAwait(false)) ?? throw ApiException.Malformed();
    }

    public async Task<WorkflowRunNodeCard> RunNodeAsync(string id, string runId, string nodeId, CancellationToken cancellation = default(CancellationToken))
    {
        // Both runId and nodeId are segmented, giving ".../runs/{run}/nodes/{node}" under the
        // scenario path.
        var request = ApiRequest.Get(Path(id, "/runs/" + ServicePaths.Segment(runId) + "/nodes/" + ServicePaths.Segment(nodeId)));
        return WorkflowRunNodeCard.FromJson(await Send(request, cancellation).ConfigureAwait(false)) ?? throw ApiException.Malformed();
    }

    public Task<IReadOnlyList<WorkflowTrigger>> TriggersAsync(string scenarioId, CancellationToken cancellation = default(CancellationToken))
    {
        // Triggers come from the agents endpoint filtered by a scenario_id query parameter, not
        // from a path under the scenario.
        return this.Items<WorkflowTrigger>(ApiRequest.Get("/api/v1/agents/workflow-triggers", new KeyValuePair<string, string>("scenario_id", scenarioId)), (JsonNode? item) => WorkflowTrigger.FromJson(item), cancellation);
    }

    public Task<IReadOnlyList<ResourceOption>> ToolsetsAsync(CancellationToken cancellation = default(CancellationToken))
    {
        // Toolsets are keyed by name. An entry without a non-blank name is dropped, and a blank or
        // missing title falls back to the name.
        return this.Items<ResourceOption>(ApiRequest.Get("/api/v1/agents/toolsets"), delegate(JsonNode? item)
        {
            string? name = JsonSupport.NonBlank(Json.At(item, "name"));
            if (name == null)
            {
                return null;
            }
            return new ResourceOption(name, JsonSupport.NonBlank(Json.At(item, "title")) ?? name);
        }, cancellation);
    }

    public Task<IReadOnlyList<ResourceOption>> PlannerSkillsAsync(CancellationToken cancellation = default(CancellationToken))
    {
        return this.Items<ResourceOption>(ApiRequest.Get("/api/v1/agents/skills"), delegate(JsonNode? item)
        {
            // Skills are keyed by id. The label falls back to the id, and Source becomes an empty
            // string when "source" is missing.
            string? id = JsonSupport.NonBlank(Json.At(item, "id"));
            if (id == null)
            {
                return null;
            }
            return new ResourceOption(id, JsonSupport.NonBlank(Json.At(item, "name")) ?? id)
            {
                Source = (Json.Str(Json.At(item, "source")) ?? "")
            };
        }, cancellation);
    }

    public Task<IReadOnlyList<ResourceOption>> AgentsAsync(CancellationToken cancellation = default(CancellationToken))
    {
        // The scope=mine parameter limits the list. The id is read with JsonSupport.Identifier
        // rather than NonBlank, and entries without one are dropped.
        return this.Items<ResourceOption>(ApiRequest.Get("/api/v1/agents", new KeyValuePair<string, string>("scope", "mine")), delegate(JsonNode? item)
        {
            string? id = JsonSupport.Identifier(Json.At(item, "id"));
            if (id == null)
            {
                return null;
            }
            return new ResourceOption(id, JsonSupport.NonBlank(Json.At(item, "name")) ?? id);
        }, cancellation);
    }

    public Task<IReadOnlyList<ResourceOption>> DocumentsAsync(CancellationToken cancellation = default(CancellationToken))
    {
        return this.Items<ResourceOption>(ApiRequest.Get("/api/v1/files/", new KeyValuePair<string, string>("content", "false")), delegate(JsonNode? item)
        {
            string? id = JsonSupport.Identifier(Json.At(item, "id"));
            if (id == null)
            {
                return null;
            }
            // The label tries meta.name, then filename, then the id. OwnerId is an empty string
            // when user_id gives no identifier.
            return new ResourceOption(id, JsonSupport.NonBlank(Json.At(Json.At(item, "meta"), "name")) ?? JsonSupport.NonBlank(Json.At(item, "filename")) ?? id)
            {
                OwnerId = (JsonSupport.Identifier(Json.At(item, "user_id")) ?? "")
            };
        }, cancellation);
    }

    public Task<IReadOnlyList<ResourceOption>> KnowledgeBasesAsync(CancellationToken cancellation = default(CancellationToken))
    {
        return this.Items<ResourceOption>(ApiRequest.Get("/api/v1/rag/collections"), delegate(JsonNode? item)
        {
            string? id;
            // A collection is kept only when caps.read is exactly true, so a missing caps object,
            // false or null drops it. The id is assigned inside the condition and is read only
            // after the read check passes, because && short-circuits.
            if (Json.Bool(Json.At(Json.At(item, "caps"), "read")) == true && (id = JsonSupport.Identifier(Json.At(item, "id"))) != null)
            {
                return new ResourceOption(id, JsonSupport.NonBlank(Json.At(item, "name")) ?? id);
            }
            return null;
        }, cancellation);
    }
}
