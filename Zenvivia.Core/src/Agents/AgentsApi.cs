/*
 * Wraps the agents HTTP endpoints under /api/v1/agents as typed async calls over one shared
 * ApiClient. Each method builds a path from Base, usually through Path or BotPath, then sends it
 * through the Get or Send helpers or straight through the client. Most methods hand the JSON reply
 * to a model's FromJson, either through AgentsPaths.List for collections or AgentsPaths.Parsed for
 * single results. String ids go through AgentsPaths.Segment before they enter a path. The class
 * keeps no state beyond the client, so its calls need no particular order, and only a trigger run
 * overrides the request timeout.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Agents;

public sealed class AgentsApi(ApiClient api) : IAgentsApi
{
    // A cold-start execution can outlive the HTTP timeout.
    public static readonly TimeSpan RunTimeout = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Root for every endpoint in this class; catalog routes such as /capabilities, /toolsets and
    /// /slug-check sit directly under it, beside the per-agent routes that Path builds.
    /// </summary>
    private const string Base = "/api/v1/agents";

    /// <summary>
    /// Joins Base, the id after AgentsPaths.Segment, and a suffix that must bring its own leading
    /// slash, since none is added; for example Path(id, "/runs") gives
    /// /api/v1/agents/{segment}/runs, and the empty default addresses the agent itself.
    /// </summary>
    private static string Path(string id, string suffix = "") =>
        $"{Base}/{AgentsPaths.Segment(id)}{suffix}";

    /// <summary>
    /// Nests the channel's Raw() name under the agent's /bots route, so BotPath(id, channel,
    /// "/pairing-link") yields /api/v1/agents/{segment}/bots/{raw}/pairing-link; the suffix again
    /// carries its own leading slash.
    /// </summary>
    private static string BotPath(string id, BotChannel channel, string suffix = "") =>
        Path(id, $"/bots/{channel.Raw()}{suffix}");

    /// <summary>
    /// Shared GET helper; the params array lets callers pass zero or more query pairs, which go to
    /// ApiRequest.Get as given.
    /// </summary>
    private async Task<JsonNode?> Get(string path, CancellationToken cancellation, params KeyValuePair<string, string>[] query) =>
        await api.SendAsync(ApiRequest.Get(path, query), cancellation).ConfigureAwait(false);

    /// <summary>
    /// Shared helper for verbs with a JSON body; callers pass null when the endpoint takes none, as
    /// duplicate, archive, restore and pairing-link do.
    /// </summary>
    private async Task<JsonNode?> Send(HttpMethod method, string path, JsonNode? body, CancellationToken cancellation) =>
        await api.SendAsync(ApiRequest.Json(method, path, body), cancellation).ConfigureAwait(false);

    public async Task<AgentCapabilities> CapabilitiesAsync(CancellationToken cancellation = default) =>
        AgentCapabilities.FromJson(await Get($"{Base}/capabilities", cancellation).ConfigureAwait(false));

    /// <summary>
    /// The scope enum travels as its Raw() string in the scope query parameter, and each element of
    /// the reply is mapped with AgentSummary.FromJson.
    /// </summary>
    public async Task<IReadOnlyList<AgentSummary>> AgentsAsync(AgentCatalogScope scope, CancellationToken cancellation = default) =>
        AgentsPaths.List(
            await Get(Base, cancellation, new KeyValuePair<string, string>("scope", scope.Raw())).ConfigureAwait(false),
            AgentSummary.FromJson);

    public async Task<AgentDetail> AgentAsync(string id, CancellationToken cancellation = default) =>
        AgentsPaths.Parsed(AgentDetail.FromJson(await Get(Path(id), cancellation).ConfigureAwait(false)));

    public async Task<Agent> CreateAsync(JsonObject form, CancellationToken cancellation = default) =>
        AgentsPaths.Parsed(Agent.FromJson(await Send(HttpMethod.Post, Base, form, cancellation).ConfigureAwait(false)));

    public async Task<Agent> UpdateAsync(string id, JsonObject patch, CancellationToken cancellation = default) =>
        AgentsPaths.Parsed(Agent.FromJson(await Send(HttpMethod.Patch, Path(id), patch, cancellation).ConfigureAwait(false)));

    /// <summary>
    /// A delete carries no body, so it goes straight to ApiRequest.Delete and discards whatever the
    /// client returns.
    /// </summary>
    public async Task DeleteAsync(string id, CancellationToken cancellation = default) =>
        await api.SendAsync(ApiRequest.Delete(Path(id)), cancellation).ConfigureAwait(false);

    public async Task<Agent> DuplicateAsync(string id, CancellationToken cancellation = default) =>
        AgentsPaths.Parsed(Agent.FromJson(await Send(HttpMethod.Post, Path(id, "/duplicate"), null, cancellation).ConfigureAwait(false)));

    public async Task<SlugCheck> SlugCheckAsync(string? slug, string? name = null, string? agentId = null, CancellationToken cancellation = default)
    {
        // The null-forgiving operators only satisfy the pair's non-null type; the Where drops each
        // pair whose value is null, so SlugCheckAsync("demo") sends just slug=demo, while an empty
        // string still counts as a value and is sent.
        var query = new[]
        {
            new KeyValuePair<string, string>("slug", slug!),
            new KeyValuePair<string, string>("name", name!),
            new KeyValuePair<string, string>("agent_id", agentId!),
        }.Where(pair => pair.Value is not null).ToArray();
        return SlugCheck.FromJson(await Get($"{Base}/slug-check", cancellation, query).ConfigureAwait(false));
    }

    public async Task<IReadOnlyList<Toolset>> ToolsetsAsync(CancellationToken cancellation = default) =>
        AgentsPaths.List(await Get($"{Base}/toolsets", cancellation).ConfigureAwait(false), Toolset.FromJson);

    public async Task<IReadOnlyList<AgentSkill>> SkillsAsync(CancellationToken cancellation = default) =>
        AgentsPaths.List(await Get($"{Base}/skills", cancellation).ConfigureAwait(false), AgentSkill.FromJson);

    public async Task<IReadOnlyList<PluginOption>> PluginsAsync(CancellationToken cancellation = default) =>
        AgentsPaths.List(await Get($"{Base}/plugins", cancellation).ConfigureAwait(false), PluginOption.FromJson);

    public async Task<IReadOnlyList<IntegrationOption>> IntegrationsAsync(CancellationToken cancellation = default) =>
        AgentsPaths.List(await Get($"{Base}/integrations", cancellation).ConfigureAwait(false), IntegrationOption.FromJson);

    public async Task<IReadOnlyList<WorkflowOption>> WorkflowOptionsAsync(CancellationToken cancellation = default) =>
        AgentsPaths.List(await Get($"{Base}/workflows", cancellation).ConfigureAwait(false), WorkflowOption.FromJson);

    public async Task<IReadOnlyList<WorkflowBinding>> WorkflowsAsync(string agentId, CancellationToken cancellation = default) =>
        AgentsPaths.List(await Get(Path(agentId, "/workflows"), cancellation).ConfigureAwait(false), WorkflowBinding.FromJson);

    public async Task<IReadOnlyList<WorkflowBinding>> ReplaceWorkflowsAsync(string agentId, JsonArray items, CancellationToken cancellation = default)
    {
        // The array is deep-cloned because a JsonNode can have only one parent: attaching the
        // caller's items directly would throw if they already sit inside another node, and would
        // otherwise bind the caller's array to this body.
        JsonObject body = new()
        {
            ["workflows"] = items.DeepClone(),
        };
        // The list is sent wrapped under "workflows" with PUT, and the reply is mapped back as a
        // list of bindings.
        return AgentsPaths.List(await Send(HttpMethod.Put, Path(agentId, "/workflows"), body, cancellation).ConfigureAwait(false), WorkflowBinding.FromJson);
    }

    public async Task<IReadOnlyList<AgentChat>> ChatsAsync(string agentId, CancellationToken cancellation = default) =>
        AgentsPaths.List(await Get(Path(agentId, "/chats"), cancellation).ConfigureAwait(false), AgentChat.FromJson);

    public async Task<IReadOnlyList<AgentRun>> RunsAsync(string agentId, CancellationToken cancellation = default) =>
        AgentsPaths.List(await Get(Path(agentId, "/runs"), cancellation).ConfigureAwait(false), AgentRun.FromJson);

    public async Task<AgentRun> RunAsync(string agentId, string runId, CancellationToken cancellation = default) =>
        AgentsPaths.Parsed(AgentRun.FromJson(await Get(Path(agentId, $"/runs/{AgentsPaths.Segment(runId)}"), cancellation).ConfigureAwait(false)));

    public async Task<IReadOnlyList<AgentTrigger>> TriggersAsync(string agentId, CancellationToken cancellation = default) =>
        AgentsPaths.List(await Get(Path(agentId, "/triggers"), cancellation).ConfigureAwait(false), AgentTrigger.FromJson);

    public async Task<AgentTrigger> CreateTriggerAsync(string agentId, JsonObject form, CancellationToken cancellation = default) =>
        AgentsPaths.Parsed(AgentTrigger.FromJson(await Send(HttpMethod.Post, Path(agentId, "/triggers"), form, cancellation).ConfigureAwait(false)));

    public async Task<AgentTrigger> UpdateTriggerAsync(string agentId, string triggerId, JsonObject patch, CancellationToken cancellation = default) =>
        AgentsPaths.Parsed(AgentTrigger.FromJson(await Send(HttpMethod.Patch, Path(agentId, $"/triggers/{AgentsPaths.Segment(triggerId)}"), patch, cancellation).ConfigureAwait(false)));

    public async Task DeleteTriggerAsync(string agentId, string triggerId, CancellationToken cancellation = default) =>
        await api.SendAsync(ApiRequest.Delete(Path(agentId, $"/triggers/{AgentsPaths.Segment(triggerId)}")), cancellation).ConfigureAwait(false);

    public async Task<AgentRun> RunTriggerAsync(string agentId, string triggerId, CancellationToken cancellation = default)
    {
        // ApiRequest.Json builds the request, then a with-expression copies it with RunTimeout in
        // place, because the Send helper has no way to set a timeout.
        ApiRequest request = ApiRequest.Json(HttpMethod.Post, Path(agentId, $"/triggers/{AgentsPaths.Segment(triggerId)}/run"), null) with
        {
            Timeout = RunTimeout,
        };
        return AgentsPaths.Parsed(AgentRun.FromJson(await api.SendAsync(request, cancellation).ConfigureAwait(false)));
    }

    public async Task<IReadOnlyList<BotConnection>> BotsAsync(string agentId, CancellationToken cancellation = default) =>
        AgentsPaths.List(await Get(Path(agentId, "/bots"), cancellation).ConfigureAwait(false), BotConnection.FromJson);

    public async Task<BotConnectResult> ConnectBotAsync(string agentId, BotChannel channel, string token, CancellationToken cancellation = default)
    {
        JsonObject body = new() { ["token"] = token, };
        // The reply holds the bot under "bot" with a "deep_link" value beside it; only the bot
        // goes through AgentsPaths.Parsed, while the link is passed on as AgentsJson.Filled
        // returns it.
        JsonNode? json = await Send(HttpMethod.Post, BotPath(agentId, channel), body, cancellation).ConfigureAwait(false);
        return new BotConnectResult(AgentsPaths.Parsed(ChannelBot.FromJson(Json.At(json, "bot"))), AgentsJson.Filled(json, "deep_link"));
    }

    /// <summary>
    /// Only group_reply_mode is sent, and the response body is ignored.
    /// </summary>
    public async Task UpdateBotAsync(string agentId, BotChannel channel, string groupReplyMode, CancellationToken cancellation = default) =>
        await Send(HttpMethod.Patch, BotPath(agentId, channel), new JsonObject { ["group_reply_mode"] = groupReplyMode }, cancellation).ConfigureAwait(false);

    public async Task DisconnectBotAsync(string agentId, BotChannel channel, CancellationToken cancellation = default) =>
        await api.SendAsync(ApiRequest.Delete(BotPath(agentId, channel)), cancellation).ConfigureAwait(false);

    public async Task<PairingLink> PairingLinkAsync(string agentId, BotChannel channel, CancellationToken cancellation = default)
    {
        // The pairing link comes from a bodiless POST; when AgentsJson.Whole finds no expires_in
        // value, 600 is used instead.
        JsonNode? json = await Send(HttpMethod.Post, BotPath(agentId, channel, "/pairing-link"), null, cancellation).ConfigureAwait(false);
        return new PairingLink(AgentsPaths.Parsed(AgentsJson.Filled(json, "deep_link")), AgentsJson.Whole(json, "expires_in") ?? 600);
    }

    /// <summary>
    /// The chat id is formatted with the invariant culture so the path segment never takes
    /// culture-specific digits or minus signs; -100 stays -100 under any current culture.
    /// </summary>
    public async Task RevokePeerAsync(string agentId, BotChannel channel, long externalChatId, CancellationToken cancellation = default) =>
        await api.SendAsync(ApiRequest.Delete(BotPath(agentId, channel, $"/peers/{externalChatId.ToString(CultureInfo.InvariantCulture)}")), cancellation).ConfigureAwait(false);

    public async Task<IReadOnlyList<AgentApiKey>> ApiKeysAsync(string agentId, CancellationToken cancellation = default) =>
        AgentsPaths.List(await Get(Path(agentId, "/api-keys"), cancellation).ConfigureAwait(false), AgentApiKey.FromJson);

    public async Task<AgentApiKeySecret> CreateApiKeyAsync(string agentId, JsonObject form, CancellationToken cancellation = default)
    {
        // The reply nests the key's metadata under "key" and the secret under "secret"; both pass
        // through AgentsPaths.Parsed before being paired in AgentApiKeySecret.
        JsonNode? json = await Send(HttpMethod.Post, Path(agentId, "/api-keys"), form, cancellation).ConfigureAwait(false);
        return new AgentApiKeySecret(
            AgentsPaths.Parsed(AgentApiKey.FromJson(Json.At(json, "key"))),
            AgentsPaths.Parsed(AgentsJson.Filled(json, "secret")));
    }

    public async Task RevokeApiKeyAsync(string agentId, string keyId, CancellationToken cancellation = default) =>
        await api.SendAsync(ApiRequest.Delete(Path(agentId, $"/api-keys/{AgentsPaths.Segment(keyId)}")), cancellation).ConfigureAwait(false);

    public async Task<AgentAccess> AccessAsync(string agentId, CancellationToken cancellation = default) =>
        AgentAccess.FromJson(await Get(Path(agentId, "/access"), cancellation).ConfigureAwait(false));

    /// <summary>
    /// Access changes send the caller's form with PUT and map the reply with AgentAccess.FromJson
    /// directly.
    /// </summary>
    public async Task<AgentAccess> ChangeAccessAsync(string agentId, JsonObject form, CancellationToken cancellation = default) =>
        AgentAccess.FromJson(await Send(HttpMethod.Put, Path(agentId, "/access"), form, cancellation).ConfigureAwait(false));

    public async Task<IReadOnlyList<AgentVersion>> VersionsAsync(string agentId, CancellationToken cancellation = default) =>
        AgentsPaths.List(await Get(Path(agentId, "/versions"), cancellation).ConfigureAwait(false), AgentVersion.FromJson);

    /// <summary>
    /// The summary is the only field in the body, and the reply is parsed as one AgentVersion.
    /// </summary>
    public async Task<AgentVersion> PublishAsync(string agentId, string summary, CancellationToken cancellation = default) =>
        AgentsPaths.Parsed(AgentVersion.FromJson(await Send(HttpMethod.Post, Path(agentId, "/publish"), new JsonObject { ["summary"] = summary }, cancellation).ConfigureAwait(false)));

    /// <summary>
    /// Archive and restore are bodiless POSTs whose replies are discarded.
    /// </summary>
    public async Task ArchiveAsync(string agentId, CancellationToken cancellation = default) =>
        await Send(HttpMethod.Post, Path(agentId, "/archive"), null, cancellation).ConfigureAwait(false);

    public async Task RestoreAsync(string agentId, CancellationToken cancellation = default) =>
        await Send(HttpMethod.Post, Path(agentId, "/restore"), null, cancellation).ConfigureAwait(false);
}
