/*
 * Bundles account-wide lookups outside the agents route tree, such as models, projects, access
 * candidates, workflow versions and run forms, plugins, MCP servers and service accounts, plus a
 * file upload, all over one ApiClient. Current-user and feature-access calls are forwarded to an
 * AccountService that the constructor builds over the same client. The other lookups send a GET to
 * a fixed path and map the JSON with a model parser, so the class holds no other state.
 */
using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Agents;

public sealed class AgentsDirectory : IAgentsDirectory
{
    private readonly ApiClient api;
    private readonly AccountService account;

    public AgentsDirectory(ApiClient api)
    {
        this.api = api;
        // The account service shares this client rather than taking one of its own.
        account = new AccountService(api);
    }

    private async Task<JsonNode?> Get(string path, CancellationToken cancellation) =>
        await api.SendAsync(ApiRequest.Get(path), cancellation).ConfigureAwait(false);

    public Task<SessionUser> CurrentUserAsync(CancellationToken cancellation = default) =>
        account.CurrentUserAsync(cancellation);

    public Task<FeatureAccess> FeatureAccessAsync(CancellationToken cancellation = default) =>
        account.FeatureAccessAsync(cancellation);

    /// <summary>
    /// The model list sits under the reply's "data" property, unlike most lists here, which are
    /// mapped from the reply root.
    /// </summary>
    public async Task<IReadOnlyList<ModelOption>> ModelsAsync(CancellationToken cancellation = default) =>
        AgentsPaths.List(Json.At(await Get("/api/models", cancellation).ConfigureAwait(false), "data"), ModelOption.FromJson);

    public async Task<IReadOnlyList<ProjectOption>> ProjectsAsync(CancellationToken cancellation = default) =>
        AgentsPaths.List(await Get("/api/v1/projects", cancellation).ConfigureAwait(false), ProjectOption.FromJson);

    public async Task<IReadOnlyList<AccessCandidate>> AccessCandidatesAsync(string agentId, CancellationToken cancellation = default) =>
        AccessCandidate.ListFromJson(await Get($"/api/v1/access/objects/agent/{AgentsPaths.Segment(agentId)}/candidates", cancellation).ConfigureAwait(false));

    public async Task<IReadOnlyList<WorkflowVersion>> WorkflowVersionsAsync(string scenarioId, CancellationToken cancellation = default) =>
        AgentsPaths.List(await Get($"/api/v1/workflow/scenarios/{AgentsPaths.Segment(scenarioId)}/versions", cancellation).ConfigureAwait(false), WorkflowVersion.FromJson);

    /// <summary>
    /// Run-form fields are read from the "fields" entry of the reply through AgentsJson.Items, not
    /// from the root.
    /// </summary>
    public async Task<IReadOnlyList<WorkflowRunField>> WorkflowRunFieldsAsync(string scenarioId, CancellationToken cancellation = default) =>
        AgentsJson.Items(await Get($"/api/v1/workflow/scenarios/{AgentsPaths.Segment(scenarioId)}/run-form", cancellation).ConfigureAwait(false), "fields", WorkflowRunField.FromJson);

    /// <summary>
    /// This path and the MCP server and file paths keep their trailing slash exactly as written.
    /// </summary>
    public async Task<IReadOnlyList<AccountPlugin>> AccountPluginsAsync(CancellationToken cancellation = default) =>
        AgentsPaths.List(await Get("/api/v1/plugins/", cancellation).ConfigureAwait(false), AccountPlugin.FromJson);

    public async Task<IReadOnlyList<AccountIntegration>> AccountIntegrationsAsync(CancellationToken cancellation = default) =>
        AgentsPaths.List(await Get("/api/v1/mcp_servers/", cancellation).ConfigureAwait(false), AccountIntegration.FromJson);

    public async Task<IReadOnlyList<ServiceAccount>> ServiceAccountsAsync(CancellationToken cancellation = default) =>
        AgentsPaths.List(await Get("/api/v1/service-accounts", cancellation).ConfigureAwait(false), ServiceAccount.FromJson);

    public async Task<string> UploadFileAsync(string name, string contentType, byte[] data, CancellationToken cancellation = default)
    {
        // The form's body and content type are copied together onto the request, so the header
        // matches the bytes sent.
        MultipartForm form = new(name, contentType, data);
        ApiRequest request = new(System.Net.Http.HttpMethod.Post, "/api/v1/files/")
        {
            Query = [new KeyValuePair<string, string>("process", "false")],
            Body = form.Body,
            ContentType = form.ContentType,
        };
        // Only the new file's "id" comes back, after AgentsPaths.Parsed.
        return AgentsPaths.Parsed(AgentsJson.Filled(await api.SendAsync(request, cancellation).ConfigureAwait(false), "id"));
    }
}
