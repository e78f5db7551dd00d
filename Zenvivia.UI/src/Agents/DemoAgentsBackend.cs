using System.Text.Json.Nodes;
using Zenvivia.Core;
using Zenvivia.Core.Agents;

namespace Zenvivia.UI.Agents;

/// <summary>Backend агентов в памяти с записью вызовов: для демо-сборки и тестов.</summary>
internal sealed class DemoAgentsBackend : IAgentsApi, IAgentsDirectory
{
    /// <summary>
    /// Returned as-is by CapabilitiesAsync. The setter lets a test swap the whole object, for
    /// example to turn off a bot channel.
    /// </summary>
    public AgentCapabilities CapabilitiesValue { get; set; } = new()
    {
        Proactive = true,
        Api = true,
        Channels = new Dictionary<BotChannel, bool> { [BotChannel.Telegram] = true, [BotChannel.Max] = true },
    };
    /// <summary>
    /// Catalog summaries per scope, filled by Add. The same agent id can sit in several scope
    /// lists, and Store and DeleteAsync walk all of them.
    /// </summary>
    public Dictionary<AgentCatalogScope, List<AgentSummary>> Groups { get; } = new();
    /// <summary>
    /// Full details keyed by agent id. Detail() reads from here, and AgentAsync overlays the live
    /// trigger list from TriggersByAgent on top.
    /// </summary>
    public Dictionary<string, AgentDetail> Details { get; } = new();
    /// <summary>
    /// The live trigger list per agent. Trigger endpoints mutate it, and it takes precedence over
    /// the triggers stored inside the detail when AgentAsync answers.
    /// </summary>
    public Dictionary<string, List<AgentTrigger>> TriggersByAgent { get; } = new();
    public Dictionary<string, List<BotConnection>> BotsByAgent { get; } = new();
    /// <summary>
    /// Can be seeded through the constructor. No method here adds runs, so RunsAsync and RunAsync
    /// only see seeded data.
    /// </summary>
    public Dictionary<string, List<AgentRun>> RunsByAgent { get; } = new();
    public Dictionary<string, List<AgentChat>> ChatsByAgent { get; } = new();
    public Dictionary<string, List<WorkflowBinding>> WorkflowsByAgent { get; } = new();
    public Dictionary<string, AgentAccess> AccessByAgent { get; } = new();
    public Dictionary<string, List<AgentVersion>> VersionsByAgent { get; } = new();
    public Dictionary<string, List<AgentApiKey>> KeysByAgent { get; } = new();
    public List<Toolset> ToolsetsValue { get; set; } = new();
    public List<AgentSkill> SkillsValue { get; set; } = new();
    public List<PluginOption> PluginsValue { get; set; } = new();
    public List<IntegrationOption> IntegrationsValue { get; set; } = new();
    public List<WorkflowOption> WorkflowOptionsValue { get; set; } = new();
    /// <summary>
    /// Canned slug-check answers. A non-null slug missing from this map is reported as available.
    /// </summary>
    public Dictionary<string, SlugCheck> SlugChecks { get; } = new();
    /// <summary>
    /// The suggestion returned when SlugCheckAsync receives a null slug.
    /// </summary>
    public string SlugSuggestion { get; set; } = "agent";
    /// <summary>
    /// Its Id becomes UserId on created agents. Its Name fills the default owner in AccessOf and
    /// the author of published versions.
    /// </summary>
    public SessionUser User { get; set; } = new("user-1", "maria@example.com", "Мария Орлова") { CanDisableMasking = true };
    /// <summary>
    /// Returned unchanged by FeatureAccessAsync, granting both features and both permissions by
    /// default.
    /// </summary>
    public FeatureAccess Access { get; set; } = new()
    {
        Features = new Dictionary<string, FeatureDecision> { ["agents"] = new(true), ["plugins"] = new(true) },
        Permissions = new Dictionary<string, FeatureDecision> { ["agents.create"] = new(true), ["agents.publish"] = new(true) },
    };
    public List<ModelOption> ModelsValue { get; set; } = new();
    public List<ProjectOption> ProjectsValue { get; set; } = new();
    public List<AccessCandidate> CandidatesValue { get; set; } = new();
    public Dictionary<string, List<WorkflowVersion>> WorkflowVersionsValue { get; } = new();
    public Dictionary<string, List<WorkflowRunField>> RunFieldsValue { get; } = new();
    public List<AccountPlugin> AccountPluginsValue { get; set; } = new();
    public List<AccountIntegration> AccountIntegrationsValue { get; set; } = new();
    public List<ServiceAccount> ServiceAccountsValue { get; set; } = new();

    /// <summary>
    /// Each seeded list is copied into a new List, so later changes here do not touch the caller's
    /// collections. A null argument leaves RunsByAgent empty.
    /// </summary>
    public DemoAgentsBackend(IReadOnlyDictionary<string, IReadOnlyList<AgentRun>>? runs = null)
    {
        foreach (var (id, list) in runs ?? new Dictionary<string, IReadOnlyList<AgentRun>>()) RunsByAgent[id] = [.. list];
    }

    /// <summary>
    /// One counter serves every prefix, so ids are unique across kinds. On a fresh backend,
    /// CreateAsync yields agent-1 and then trigger-2.
    /// </summary>
    private int counter;
    /// <summary>
    /// Maps a call name to the exception that Record throws for it. An entry lasts until Fail is
    /// called again with null.
    /// </summary>
    private readonly Dictionary<string, Exception> failures = new();
    /// <summary>
    /// The ordered log of every recorded call, including calls that then threw.
    /// </summary>
    private readonly List<Call> calls = new();
    public IReadOnlyList<Call> Calls => calls;
    /// <summary>
    /// Builds a new array on each read, so it is a snapshot that later calls do not change.
    /// </summary>
    public IReadOnlyList<string> CallNames => calls.Select(call => call.Name).ToArray();

    /// <summary>
    /// A null error clears the failure for that name. Any other value makes every later call with
    /// that name throw it.
    /// </summary>
    public void Fail(string call, Exception? error)
    {
        if (error is null) failures.Remove(call);
        else failures[call] = error;
    }

    /// <summary>
    /// Returns the body of the most recent call with that name. The result is null when no such
    /// call exists or it carried no body.
    /// </summary>
    public JsonNode? LastBody(string call) => calls.LastOrDefault(item => item.Name == call)?.Body;

    /// <summary>
    /// Seeds or replaces an agent in one scope. The summary copies display fields from the detail,
    /// and TimedTriggers counts only enabled triggers whose kind is timed. Entries with the same id
    /// in other scopes are left as they are.
    /// </summary>
    public void Add(AgentDetail detail, AgentCatalogScope scope = AgentCatalogScope.Mine)
    {
        Details[detail.Agent.Id] = detail;
        var summary = new AgentSummary(detail.Agent)
        {
            Bots = detail.Bots,
            ScheduleText = detail.ScheduleText,
            Level = detail.Level,
            CanEdit = detail.CanEdit,
            OwnerName = detail.OwnerName,
            TimedTriggers = (detail.Triggers ?? Array.Empty<AgentTrigger>())
                .Count(trigger => trigger.Enabled && TriggerKinds.IsTimed(trigger.Kind)),
        };
        // Creates the scope list on first use and stores it in Groups, so later Adds find it.
        if (!Groups.TryGetValue(scope, out var list)) list = Groups[scope] = new List<AgentSummary>();
        // Removing by id first keeps one summary per agent within this scope when an agent is
        // re-added.
        list.RemoveAll(item => item.Id == detail.Agent.Id);
        list.Add(summary);
        // A detail without triggers leaves any existing trigger list for the agent untouched.
        if (detail.Triggers is not null) TriggersByAgent[detail.Agent.Id] = [.. detail.Triggers];
    }

    /// <summary>
    /// Wraps a status and message in an ApiException, so callers see the same error type a server
    /// refusal would produce. Used for the 404 cases.
    /// </summary>
    private static ApiException Refusal(int status, string message) =>
        new(new ServerError(status, message, null, null, null));

    private async Task Record(string name, JsonNode? body = null)
    {
        // Serializing and reparsing gives the log its own JSON tree, so a caller that later edits
        // or reuses its JsonObject does not change what was recorded.
        calls.Add(new Call(name, body is null ? null : Json.Parse(Json.Serialize(body))));
        // Yielding before the failure check means each call completes asynchronously, as a network
        // call would, even when it succeeds.
        await Task.Yield();
        // Throwing only after logging lets tests assert that a call was attempted even when it was
        // set to fail.
        if (failures.TryGetValue(name, out var error)) throw error;
    }

    /// <summary>
    /// Pre-increment, so the first id of any kind ends in 1.
    /// </summary>
    private string NextId(string prefix) => $"{prefix}-{++counter}";

    /// <summary>
    /// An unknown id becomes a 404 refusal, thrown after the call has already been recorded.
    /// </summary>
    private AgentDetail Detail(string id) =>
        Details.TryGetValue(id, out var detail) ? detail : throw Refusal(404, "Агент не найден");

    /// <summary>
    /// Replaces only the Agent part, keeping the level, bots and other detail or summary fields.
    /// Summaries in every scope are updated even when Details has no entry for the id.
    /// </summary>
    private void Store(Agent agent)
    {
        if (Details.TryGetValue(agent.Id, out var detail)) Details[agent.Id] = detail with { Agent = agent };
        foreach (var list in Groups.Values)
            for (var index = 0; index < list.Count; index++)
                if (list[index].Id == agent.Id) list[index] = list[index] with { Agent = agent };
    }

    /// <summary>
    /// Unlike GetValueOrDefault with a fresh list, this stores the new empty list, so mutations
    /// made through it persist. It also leaves an empty entry behind for unknown agents.
    /// </summary>
    private static List<T> ListOf<T>(Dictionary<string, List<T>> map, string key) =>
        map.TryGetValue(key, out var list) ? list : map[key] = new List<T>();

    /// <summary>
    /// A non-array yields null, which makes Applied keep the old value. An empty array yields an
    /// empty result and so clears the field. Items that Json.Str turns into null are dropped.
    /// </summary>
    private static IReadOnlyList<string>? Strings(JsonNode? node) =>
        node is JsonArray array ? array.Select(item => Json.Str(item)).OfType<string>().ToArray() : null;

    // --- IAgentsApi ---

    public async Task<AgentCapabilities> CapabilitiesAsync(CancellationToken cancellation = default)
    {
        await Record("capabilities");
        return CapabilitiesValue;
    }

    public async Task<IReadOnlyList<AgentSummary>> AgentsAsync(AgentCatalogScope scope,
        CancellationToken cancellation = default)
    {
        // The recorded name includes the raw scope, so tests can tell which catalog tab was
        // requested.
        await Record("agents." + AgentsRaw.Raw(scope));
        // Returns an array copy. A scope that Add never touched yields an empty list.
        return Groups.GetValueOrDefault(scope, new List<AgentSummary>()).ToArray();
    }

    public async Task<AgentDetail> AgentAsync(string id, CancellationToken cancellation = default)
    {
        await Record("agent");
        var detail = Detail(id);
        // Triggers changed through the trigger endpoints replace those stored in the detail, so
        // the returned detail reflects later edits.
        return TriggersByAgent.TryGetValue(id, out var triggers)
            ? detail with { Triggers = triggers!.ToArray() }
            : detail;
    }

    public async Task<Agent> CreateAsync(JsonObject form, CancellationToken cancellation = default)
    {
        await Record("create", form);
        // Starts from a fresh id, the form's name (or an empty string) and the current user, then
        // applies every other form field through Applied.
        var agent = Applied(new Agent(NextId("agent"), Json.Str(Json.At(form, "name")) ?? "") { UserId = User.Id },
                form)
            with
        {
            // Scope and Status are set after Applied, so the form's scope is honoured (Personal
            // when absent or unparsable) but a new agent is always a Draft.
            Scope = AgentsRaw.Parse<AgentScope>(Json.Str(Json.At(form, "scope"))) ?? AgentScope.Personal,
            Status = AgentStatus.Draft,
        };
        // New agents always land in the Mine scope with the owner level.
        Add(new AgentDetail(agent) { Level = AgentLevel.Owner, CanEdit = true });
        // Overwrites any trigger list with a single API message trigger, so every created agent
        // starts with exactly one trigger.
        TriggersByAgent[agent.Id] = new List<AgentTrigger>
        {
            new(NextId("trigger"), AgentChannel.Api, TriggerKind.Message),
        };
        return agent;
    }

    public async Task<Agent> UpdateAsync(string id, JsonObject patch, CancellationToken cancellation = default)
    {
        await Record("update", patch);
        // An unknown id fails with 404 after recording. Only fields present in the patch change,
        // and Store keeps the detail and summaries in step.
        var updated = Applied(Detail(id).Agent, patch);
        Store(updated);
        return updated;
    }

    public async Task DeleteAsync(string id, CancellationToken cancellation = default)
    {
        await Record("delete");
        // Removes the detail and every summary. Triggers, bots, keys, access and versions stored
        // under the id are left in their maps. An unknown id is not an error.
        Details.Remove(id);
        foreach (var list in Groups.Values) list.RemoveAll(item => item.Id == id);
    }

    public async Task<Agent> DuplicateAsync(string id, CancellationToken cancellation = default)
    {
        await Record("duplicate");
        // The copy keeps every other field of the source, but gets a new id, suffixed name and
        // slug, and Personal scope. It becomes a Draft with no current version, since nothing of
        // it has been published.
        var copy = Detail(id).Agent with
        {
            Id = NextId("agent"),
            Name = Detail(id).Agent.Name + " (копия)",
            Slug = Detail(id).Agent.Slug + "-copy",
            Scope = AgentScope.Personal,
            Status = AgentStatus.Draft,
            CurrentVersionId = null,
        };
        // The copy always goes to the Mine scope, whatever scope the source was in.
        Add(new AgentDetail(copy) { Level = AgentLevel.Owner, CanEdit = true });
        return copy;
    }

    public async Task<SlugCheck> SlugCheckAsync(string? slug, string? name, string? agentId,
        CancellationToken cancellation = default)
    {
        // Only slug and name are recorded. The agent id does not affect the answer.
        await Record("slugCheck", new JsonObject { ["slug"] = slug, ["name"] = name });
        // Without a slug, the answer is always unavailable and carries SlugSuggestion.
        if (slug is null) return new SlugCheck(false) { Suggestion = SlugSuggestion };
        return SlugChecks.GetValueOrDefault(slug, new SlugCheck(true));
    }

    public async Task<IReadOnlyList<Toolset>> ToolsetsAsync(CancellationToken cancellation = default)
    {
        await Record("toolsets");
        // The option lists return array copies, so callers cannot modify the backing lists through
        // the result.
        return ToolsetsValue.ToArray();
    }

    public async Task<IReadOnlyList<AgentSkill>> SkillsAsync(CancellationToken cancellation = default)
    {
        await Record("skills");
        return SkillsValue.ToArray();
    }

    public async Task<IReadOnlyList<PluginOption>> PluginsAsync(CancellationToken cancellation = default)
    {
        await Record("plugins");
        return PluginsValue.ToArray();
    }

    public async Task<IReadOnlyList<IntegrationOption>> IntegrationsAsync(CancellationToken cancellation = default)
    {
        await Record("integrations");
        return IntegrationsValue.ToArray();
    }

    public async Task<IReadOnlyList<WorkflowOption>> WorkflowOptionsAsync(CancellationToken cancellation = default)
    {
        await Record("workflowOptions");
        return WorkflowOptionsValue.ToArray();
    }

    public async Task<IReadOnlyList<WorkflowBinding>> WorkflowsAsync(string agentId,
        CancellationToken cancellation = default)
    {
        await Record("workflows");
        return WorkflowsByAgent.GetValueOrDefault(agentId, new List<WorkflowBinding>()).ToArray();
    }

    public async Task<IReadOnlyList<WorkflowBinding>> ReplaceWorkflowsAsync(string agentId, JsonArray items,
        CancellationToken cancellation = default)
    {
        // The call replaces the whole binding list in the given order. Bindings absent from items
        // are dropped.
        await Record("replaceWorkflows", items);
        var current = WorkflowsByAgent.GetValueOrDefault(agentId, new List<WorkflowBinding>());
        var result = new List<WorkflowBinding>();
        foreach (var node in items)
        {
            // Items without a scenario_id are skipped silently.
            var id = Json.Str(Json.At(node, "scenario_id"));
            if (id is null) continue;
            var option = WorkflowOptionsValue.FirstOrDefault(candidate => candidate.Id == id);
            // An existing binding is reused to keep its name and publish flag. Otherwise the name
            // comes from the matching option, falling back to the id, and Published defaults to
            // true. For an unknown id "s1" with no option, this gives name "s1" and Published
            // true.
            var existing = current.FirstOrDefault(candidate => candidate.ScenarioId == id)
                ?? new WorkflowBinding(id, option?.Name ?? id) { Published = option?.Published ?? true };
            result.Add(existing with
            {
                Enabled = Json.Bool(Json.At(node, "enabled")) ?? true,
                WhenToUse = Json.Str(Json.At(node, "when_to_use")) ?? "",
                PinnedVersionId = Json.NonEmpty(Json.At(node, "pinned_version_id")),
            });
        }
        WorkflowsByAgent[agentId] = result;
        return result.ToArray();
    }

    public async Task<IReadOnlyList<AgentChat>> ChatsAsync(string agentId, CancellationToken cancellation = default)
    {
        await Record("chats");
        return ChatsByAgent.GetValueOrDefault(agentId, new List<AgentChat>()).ToArray();
    }

    public async Task<IReadOnlyList<AgentRun>> RunsAsync(string agentId, CancellationToken cancellation = default)
    {
        await Record("runs");
        return RunsByAgent.GetValueOrDefault(agentId, new List<AgentRun>()).ToArray();
    }

    public async Task<AgentRun> RunAsync(string agentId, string runId, CancellationToken cancellation = default)
    {
        await Record("run");
        // An unknown agent or run id gives a 404.
        var run = RunsByAgent.GetValueOrDefault(agentId, new List<AgentRun>()).FirstOrDefault(item => item.Id == runId)
            ?? throw Refusal(404, "Запуск не найден");
        // Credits are filled in only on the returned copy. The stored run keeps a null value.
        return run with { Credits = run.Credits ?? 12.4 };
    }

    public async Task<IReadOnlyList<AgentTrigger>> TriggersAsync(string agentId,
        CancellationToken cancellation = default)
    {
        await Record("triggers");
        return TriggersByAgent.GetValueOrDefault(agentId, new List<AgentTrigger>()).ToArray();
    }

    public async Task<AgentTrigger> CreateTriggerAsync(string agentId, JsonObject form,
        CancellationToken cancellation = default)
    {
        await Record("createTrigger", form);
        // The form is copied before the id is added, so the caller's JsonObject is not changed and
        // the recorded body has no id.
        var node = (JsonObject)Json.Parse(Json.Serialize(form))!;
        node["id"] = NextId("trigger");
        // A form that AgentTrigger.FromJson cannot read becomes a malformed-response error.
        // Created triggers are always marked connected.
        var trigger = (AgentTrigger.FromJson(node) ?? throw ApiException.Malformed()) with { Connected = true };
        ListOf(TriggersByAgent, agentId).Add(trigger);
        return trigger;
    }

    public async Task<AgentTrigger> UpdateTriggerAsync(string agentId, string triggerId, JsonObject patch,
        CancellationToken cancellation = default)
    {
        await Record("updateTrigger", patch);
        // For an unknown agent, this leaves an empty list behind before the 404 below.
        var triggers = ListOf(TriggersByAgent, agentId);
        var index = triggers.FindIndex(item => item.Id == triggerId);
        if (index < 0) throw Refusal(404, "Триггер не найден");
        var trigger = triggers[index];
        // Only enabled, name, cron and task can be patched. A field absent from the patch, or
        // unreadable, keeps its value.
        triggers[index] = trigger with
        {
            Enabled = Json.Bool(Json.At(patch, "enabled")) ?? trigger.Enabled,
            Name = Json.Str(Json.At(patch, "name")) ?? trigger.Name,
            Cron = Json.Str(Json.At(patch, "cron")) ?? trigger.Cron,
            Task = Json.Str(Json.At(patch, "task")) ?? trigger.Task,
        };
        return triggers[index];
    }

    public async Task DeleteTriggerAsync(string agentId, string triggerId, CancellationToken cancellation = default)
    {
        await Record("deleteTrigger");
        // Removing a missing trigger is not an error.
        ListOf(TriggersByAgent, agentId).RemoveAll(item => item.Id == triggerId);
    }

    public async Task<AgentRun> RunTriggerAsync(string agentId, string triggerId,
        CancellationToken cancellation = default)
    {
        await Record("runTrigger");
        // The run returned here is not stored, so RunsAsync does not list it. Neither id is
        // checked.
        return new AgentRun(NextId("run")) { Trigger = "manual", Status = "done", Summary = "Сводка отправлена" };
    }

    public async Task<IReadOnlyList<BotConnection>> BotsAsync(string agentId, CancellationToken cancellation = default)
    {
        await Record("bots");
        return BotsByAgent.GetValueOrDefault(agentId, new List<BotConnection>()).ToArray();
    }

    public async Task<BotConnectResult> ConnectBotAsync(string agentId, BotChannel channel, string token,
        CancellationToken cancellation = default)
    {
        // The token is recorded in the call body, so tests can assert what was sent.
        await Record("connectBot", new JsonObject { ["channel"] = AgentsRaw.Raw(channel), ["token"] = token });
        var bot = new ChannelBot(channel) { BotId = "7001", Username = "zenvivia_demo_bot" };
        var bots = ListOf(BotsByAgent, agentId);
        // At most one bot per channel: reconnecting replaces the earlier connection.
        bots.RemoveAll(item => item.Bot.Channel == channel);
        bots.Add(new BotConnection(bot));
        var triggers = ListOf(TriggersByAgent, agentId);
        // A message trigger for the channel is added only when none exists, so reconnecting does
        // not duplicate it. DisconnectBotAsync does not remove it.
        if (!triggers.Any(item => item.Channel == AgentChannels.Channel(channel) && item.Kind == TriggerKind.Message))
            triggers.Add(new AgentTrigger(NextId("trigger"), AgentChannels.Channel(channel), TriggerKind.Message));
        return new BotConnectResult(bot, "https://t.me/zenvivia_demo_bot?start=pair");
    }

    public async Task UpdateBotAsync(string agentId, BotChannel channel, string groupReplyMode,
        CancellationToken cancellation = default)
    {
        await Record("updateBot", new JsonObject { ["group_reply_mode"] = groupReplyMode });
        var bots = ListOf(BotsByAgent, agentId);
        // Changes every bot on the channel, which is at most one after ConnectBotAsync. With no
        // such bot, the call changes nothing.
        for (var index = 0; index < bots.Count; index++)
            if (bots[index].Bot.Channel == channel)
                bots[index] = bots[index] with { Bot = bots[index].Bot with { GroupReplyMode = groupReplyMode } };
    }

    public async Task DisconnectBotAsync(string agentId, BotChannel channel, CancellationToken cancellation = default)
    {
        await Record("disconnectBot");
        // The channel's message trigger added on connect stays in the trigger list.
        ListOf(BotsByAgent, agentId).RemoveAll(item => item.Bot.Channel == channel);
    }

    public async Task<PairingLink> PairingLinkAsync(string agentId, BotChannel channel,
        CancellationToken cancellation = default)
    {
        await Record("pairingLink");
        // Always the same link, whatever the agent or channel.
        return new PairingLink("https://t.me/zenvivia_demo_bot?start=pair", 600);
    }

    public async Task RevokePeerAsync(string agentId, BotChannel channel, long externalChatId,
        CancellationToken cancellation = default)
    {
        await Record("revokePeer", new JsonObject { ["external_chat_id"] = externalChatId });
        var bots = ListOf(BotsByAgent, agentId);
        for (var index = 0; index < bots.Count; index++)
            if (bots[index].Bot.Channel == channel)
                bots[index] = bots[index] with
                {
                    Peers = bots[index].Peers.Where(peer => peer.ExternalChatId != externalChatId).ToArray(),
                };
    }

    public async Task<IReadOnlyList<AgentApiKey>> ApiKeysAsync(string agentId, CancellationToken cancellation = default)
    {
        await Record("apiKeys");
        return KeysByAgent.GetValueOrDefault(agentId, new List<AgentApiKey>()).ToArray();
    }

    public async Task<AgentApiKeySecret> CreateApiKeyAsync(string agentId, JsonObject form,
        CancellationToken cancellation = default)
    {
        await Record("createApiKey", form);
        // The stored key carries only the prefix. The full secret appears only in the returned
        // AgentApiKeySecret, and every key gets the same fixed values.
        var key = new AgentApiKey(NextId("key"))
        {
            Name = Json.Str(Json.At(form, "name")) ?? "",
            Prefix = "nk_agent_4f2a",
            CreatedAt = AgentsDemo.Now,
        };
        ListOf(KeysByAgent, agentId).Add(key);
        return new AgentApiKeySecret(key, "nk_agent_4f2a9c1e7b3d5a8f0c2e4b6d8a1c3e5f");
    }

    public async Task RevokeApiKeyAsync(string agentId, string keyId, CancellationToken cancellation = default)
    {
        await Record("revokeApiKey");
        // Revoking an unknown key is not an error.
        ListOf(KeysByAgent, agentId).RemoveAll(item => item.Id == keyId);
    }

    /// <summary>
    /// The default access is built on each read and is not stored until ChangeAccessAsync saves
    /// one.
    /// </summary>
    private AgentAccess AccessOf(string agentId) =>
        AccessByAgent.GetValueOrDefault(agentId, new AgentAccess
        {
            OwnerName = User.Name,
            CanManage = true,
            CanOpenToOrganization = true,
        });

    public async Task<AgentAccess> AccessAsync(string agentId, CancellationToken cancellation = default)
    {
        await Record("access");
        return AccessOf(agentId);
    }

    public async Task<AgentAccess> ChangeAccessAsync(string agentId, JsonObject form,
        CancellationToken cancellation = default)
    {
        await Record("changeAccess", form);
        var current = AccessOf(agentId);
        // The scope changes only when the form's value parses. Otherwise the current scope is
        // kept.
        if (AgentsRaw.Parse<AgentScope>(Json.Str(Json.At(form, "scope"))) is { } scope) current = current with { Scope = scope };
        var grants = current.Grants.ToList();
        foreach (var change in Json.Arr(Json.At(form, "changes")))
        {
            // A change without both subject_type and subject_id is skipped.
            if (Json.Str(Json.At(change, "subject_type")) is not { } type
                || Json.Str(Json.At(change, "subject_id")) is not { } id) continue;
            // Removing the subject's old grant first keeps one grant per subject. A change without
            // a level therefore just revokes: {subject_type:"user", subject_id:"u2"} removes u2's
            // grant.
            grants.RemoveAll(grant => grant.SubjectType == type && grant.SubjectId == id);
            if (Json.Str(Json.At(change, "level")) is { } level)
            {
                // The label comes from the matching access candidate, falling back to the subject
                // id.
                var label = CandidatesValue.FirstOrDefault(item => item.SubjectType == type && item.SubjectId == id)
                    ?.Label ?? id;
                grants.Add(new AgentGrant(type, id, label, level));
            }
        }
        var updated = current with { Grants = grants };
        AccessByAgent[agentId] = updated;
        return updated;
    }

    public async Task<IReadOnlyList<AgentVersion>> VersionsAsync(string agentId, CancellationToken cancellation = default)
    {
        await Record("versions");
        return VersionsByAgent.GetValueOrDefault(agentId, new List<AgentVersion>()).ToArray();
    }

    private void SetAccessStatus(string agentId, AgentStatus status)
    {
        // Only stored access records change. The default from AccessOf is not saved here.
        if (AccessByAgent.TryGetValue(agentId, out var access)) AccessByAgent[agentId] = access with { Status = status };
    }

    public async Task<AgentVersion> PublishAsync(string agentId, string? summary,
        CancellationToken cancellation = default)
    {
        await Record("publish", new JsonObject { ["summary"] = summary });
        var versions = VersionsByAgent.GetValueOrDefault(agentId, new List<AgentVersion>());
        // The next number is one above the highest existing one, or 1 when there are none.
        // Versions 1 and 3 give 4.
        var next = (versions.Select(item => item.Version).DefaultIfEmpty(0).Max()) + 1;
        var version = new AgentVersion(NextId("version"), next)
        {
            Summary = summary,
            CreatedByName = User.Name,
            Current = true,
        };
        // The new version goes first and is the only one marked current.
        VersionsByAgent[agentId] = new List<AgentVersion> { version }
            .Concat(versions.Select(item => item with { Current = false })).ToList();
        // The version list is stored even when the agent is unknown, but the agent's current
        // version and status change only for a known agent.
        if (Details.TryGetValue(agentId, out var detail))
            Store(detail.Agent with { CurrentVersionId = version.Id, Status = AgentStatus.Published });
        SetAccessStatus(agentId, AgentStatus.Published);
        return version;
    }

    public async Task ArchiveAsync(string agentId, CancellationToken cancellation = default)
    {
        await Record("archive");
        if (Details.TryGetValue(agentId, out var detail))
            Store(detail.Agent with { Status = AgentStatus.Archived });
        SetAccessStatus(agentId, AgentStatus.Archived);
    }

    public async Task RestoreAsync(string agentId, CancellationToken cancellation = default)
    {
        await Record("restore");
        // A previously published agent returns to Published, and one never published returns to
        // Draft.
        if (Details.TryGetValue(agentId, out var detail))
            Store(detail.Agent with
            {
                Status = detail.Agent.CurrentVersionId is null ? AgentStatus.Draft : AgentStatus.Published,
            });
        // The stored access status becomes Draft even when the agent itself is restored as
        // Published.
        SetAccessStatus(agentId, AgentStatus.Draft);
    }

    public async Task<SessionUser> CurrentUserAsync(CancellationToken cancellation = default)
    {
        await Record("user");
        return User;
    }

    public async Task<FeatureAccess> FeatureAccessAsync(CancellationToken cancellation = default)
    {
        await Record("featureAccess");
        return Access;
    }

    public async Task<IReadOnlyList<ModelOption>> ModelsAsync(CancellationToken cancellation = default)
    {
        await Record("models");
        return ModelsValue.ToArray();
    }

    public async Task<IReadOnlyList<ProjectOption>> ProjectsAsync(CancellationToken cancellation = default)
    {
        await Record("projects");
        return ProjectsValue.ToArray();
    }

    public async Task<IReadOnlyList<AccessCandidate>> AccessCandidatesAsync(string agentId,
        CancellationToken cancellation = default)
    {
        await Record("candidates");
        return CandidatesValue.ToArray();
    }

    public async Task<IReadOnlyList<WorkflowVersion>> WorkflowVersionsAsync(string scenarioId,
        CancellationToken cancellation = default)
    {
        await Record("workflowVersions");
        return WorkflowVersionsValue.GetValueOrDefault(scenarioId, new List<WorkflowVersion>()).ToArray();
    }

    public async Task<IReadOnlyList<WorkflowRunField>> WorkflowRunFieldsAsync(string scenarioId,
        CancellationToken cancellation = default)
    {
        await Record("runFields");
        return RunFieldsValue.GetValueOrDefault(scenarioId, new List<WorkflowRunField>()).ToArray();
    }

    public async Task<IReadOnlyList<AccountPlugin>> AccountPluginsAsync(CancellationToken cancellation = default)
    {
        await Record("accountPlugins");
        return AccountPluginsValue.ToArray();
    }

    public async Task<IReadOnlyList<AccountIntegration>> AccountIntegrationsAsync(CancellationToken cancellation = default)
    {
        await Record("accountIntegrations");
        return AccountIntegrationsValue.ToArray();
    }

    public async Task<IReadOnlyList<ServiceAccount>> ServiceAccountsAsync(CancellationToken cancellation = default)
    {
        await Record("serviceAccounts");
        return ServiceAccountsValue.ToArray();
    }

    public async Task<string?> UploadFileAsync(string name, string contentType, byte[] data,
        CancellationToken cancellation = default)
    {
        // Only the file name is recorded. The content type and bytes are not read, and the result
        // is a fresh file id.
        await Record("uploadFile", new JsonObject { ["name"] = name });
        return NextId("file");
    }

    /// <summary>
    /// Each field takes the patch value only when its key is present and readable, and keeps the
    /// agent's value otherwise. ProjectId is the exception: a present project_id always replaces it
    /// with what Json.NonEmpty returns, so a patch can clear the project. Integrations that
    /// AgentIntegration.FromJson cannot read are dropped. The nested budget.max_runs_per_day value
    /// is cast to int.
    /// </summary>
    internal static Agent Applied(Agent agent, JsonNode? patch) => agent with
    {
        Name = Json.Str(Json.At(patch, "name")) ?? agent.Name,
        Slug = Json.Str(Json.At(patch, "slug")) ?? agent.Slug,
        Description = Json.Str(Json.At(patch, "description")) ?? agent.Description,
        Icon = Json.Str(Json.At(patch, "icon")) ?? agent.Icon,
        Starters = Strings(Json.At(patch, "starters")) ?? agent.Starters,
        Brief = Json.Str(Json.At(patch, "brief")) ?? agent.Brief,
        Notes = Json.Str(Json.At(patch, "notes")) ?? agent.Notes,
        ModelId = Json.Str(Json.At(patch, "model_id")) ?? agent.ModelId,
        ProjectId = patch is JsonObject obj && obj.ContainsKey("project_id")
            ? Json.NonEmpty(Json.At(patch, "project_id"))
            : agent.ProjectId,
        Toolsets = Strings(Json.At(patch, "toolsets")) ?? agent.Toolsets,
        SkillIds = Strings(Json.At(patch, "skill_ids")) ?? agent.SkillIds,
        PluginIds = Strings(Json.At(patch, "plugin_ids")) ?? agent.PluginIds,
        Integrations = Json.At(patch, "integrations") is JsonArray integrations
            ? integrations.Select(AgentIntegration.FromJson).OfType<AgentIntegration>().ToArray()
            : agent.Integrations,
        WorkflowMode = AgentsRaw.Parse<AgentWorkflowMode>(Json.Str(Json.At(patch, "workflow_mode"))) ?? agent.WorkflowMode,
        UseMemory = Json.Bool(Json.At(patch, "use_memory")) ?? agent.UseMemory,
        AllowWriteTools = Json.Bool(Json.At(patch, "allow_write_tools")) ?? agent.AllowWriteTools,
        MaskingEnabled = Json.Bool(Json.At(patch, "masking_enabled")) ?? agent.MaskingEnabled,
        Enabled = Json.Bool(Json.At(patch, "enabled")) ?? agent.Enabled,
        MaxRunsPerDay = Json.Int(Json.At(Json.At(patch, "budget"), "max_runs_per_day"))
            is { } limit ? (int)limit : agent.MaxRunsPerDay,
    };

    /// <summary>
    /// One logged call: its name and its deep-copied JSON body, or null when the call sent none.
    /// </summary>
    public sealed record Call(string Name, JsonNode? Body);
}
