using System.Text.Json.Nodes;
using Zenvivia.Core.Customization;

namespace Zenvivia.Core.Agents;

/// Agent studio API. Creation accepts the combined field set; the agent profile accepts a patch of the
/// same fields. The read model comes back as <see cref="AgentSummary"/> / <see cref="AgentDetail"/>.
public interface IAgentsApi
{
    /// Runtime capabilities, indicator choices, tool groups and free models.
    Task<AgentCapabilities> CapabilitiesAsync(CancellationToken cancellation = default);

    /// The accessible agents of one scope.
    Task<IReadOnlyList<AgentSummary>> AgentsAsync(AgentCatalogScope scope, CancellationToken cancellation = default);

    /// One agent with its profile.
    Task<AgentDetail> AgentAsync(string id, CancellationToken cancellation = default);

    /// Creates an agent. The same field set as the patch, with the name required.
    Task<Agent> CreateAsync(JsonObject form, CancellationToken cancellation = default);

    /// Changes only the fields named in the patch.
    Task<Agent> UpdateAsync(string id, JsonObject patch, CancellationToken cancellation = default);

    /// Removes the agent.
    Task DeleteAsync(string id, CancellationToken cancellation = default);

    /// A copy of the agent.
    Task<Agent> DuplicateAsync(string id, CancellationToken cancellation = default);

    /// Whether a slug is already taken.
    Task<SlugCheck> SlugCheckAsync(string? slug, string? name = null, string? agentId = null, CancellationToken cancellation = default);

    /// Tool groups the agent can hold.
    Task<IReadOnlyList<Toolset>> ToolsetsAsync(CancellationToken cancellation = default);

    /// Account skills available as agent tools.
    Task<IReadOnlyList<AgentSkill>> SkillsAsync(CancellationToken cancellation = default);

    /// Plugins whose skills the account can reference.
    Task<IReadOnlyList<PluginOption>> PluginsAsync(CancellationToken cancellation = default);

    /// Account connections the agent can use.
    Task<IReadOnlyList<IntegrationOption>> IntegrationsAsync(CancellationToken cancellation = default);

    /// Scenarios selectable for the agent binding.
    Task<IReadOnlyList<WorkflowOption>> WorkflowOptionsAsync(CancellationToken cancellation = default);

    /// The agent's workflow bindings.
    Task<IReadOnlyList<WorkflowBinding>> WorkflowsAsync(string agentId, CancellationToken cancellation = default);

    /// Replaces the whole binding list with one payload.
    Task<IReadOnlyList<WorkflowBinding>> ReplaceWorkflowsAsync(string agentId, JsonArray items, CancellationToken cancellation = default);

    /// The agent's chats with their latest run.
    Task<IReadOnlyList<AgentChat>> ChatsAsync(string agentId, CancellationToken cancellation = default);

    /// The agent's recent runs.
    Task<IReadOnlyList<AgentRun>> RunsAsync(string agentId, CancellationToken cancellation = default);

    /// One run with its full step-by-step record.
    Task<AgentRun> RunAsync(string agentId, string runId, CancellationToken cancellation = default);

    /// The agent's triggers.
    Task<IReadOnlyList<AgentTrigger>> TriggersAsync(string agentId, CancellationToken cancellation = default);

    /// Adds a trigger. The same field set as the patch, with the name required.
    Task<AgentTrigger> CreateTriggerAsync(string agentId, JsonObject form, CancellationToken cancellation = default);

    /// Changes only the fields named in the patch.
    Task<AgentTrigger> UpdateTriggerAsync(string agentId, string triggerId, JsonObject patch, CancellationToken cancellation = default);

    /// Removes the trigger.
    Task DeleteTriggerAsync(string agentId, string triggerId, CancellationToken cancellation = default);

    /// Starts a trigger by hand, outside its schedule.
    Task<AgentRun> RunTriggerAsync(string agentId, string triggerId, CancellationToken cancellation = default);

    /// The agent's bot connections with their channels and live statuses.
    Task<IReadOnlyList<BotConnection>> BotsAsync(string agentId, CancellationToken cancellation = default);

    /// Connects a bot; the token is sent once and answered by the connection result.
    Task<BotConnectResult> ConnectBotAsync(string agentId, BotChannel channel, string token, CancellationToken cancellation = default);

    /// Changes how a connected bot answers group chats.
    Task UpdateBotAsync(string agentId, BotChannel channel, string groupReplyMode, CancellationToken cancellation = default);

    /// Disconnects a bot.
    Task DisconnectBotAsync(string agentId, BotChannel channel, CancellationToken cancellation = default);

    /// Pairing link of a bot.
    Task<PairingLink> PairingLinkAsync(string agentId, BotChannel channel, CancellationToken cancellation = default);

    /// Removes a peer from a bot's access.
    Task RevokePeerAsync(string agentId, BotChannel channel, long externalChatId, CancellationToken cancellation = default);

    /// The agent's keys with their routes.
    Task<IReadOnlyList<AgentApiKey>> ApiKeysAsync(string agentId, CancellationToken cancellation = default);

    /// Issues a key to an account; the value is shown only in this answer.
    Task<AgentApiKeySecret> CreateApiKeyAsync(string agentId, JsonObject form, CancellationToken cancellation = default);

    /// Revokes a key.
    Task RevokeApiKeyAsync(string agentId, string keyId, CancellationToken cancellation = default);

    /// The agent's access settings.
    Task<AgentAccess> AccessAsync(string agentId, CancellationToken cancellation = default);

    /// Changes the agent's access.
    Task<AgentAccess> ChangeAccessAsync(string agentId, JsonObject form, CancellationToken cancellation = default);

    /// The agent's published versions with the current one marked.
    Task<IReadOnlyList<AgentVersion>> VersionsAsync(string agentId, CancellationToken cancellation = default);

    /// Publishes the current settings under a new version number.
    Task<AgentVersion> PublishAsync(string agentId, string summary, CancellationToken cancellation = default);

    /// Archives the agent.
    Task ArchiveAsync(string agentId, CancellationToken cancellation = default);

    /// Restores the agent.
    Task RestoreAsync(string agentId, CancellationToken cancellation = default);
}

/// Lists used when composing an agent.
public interface IAgentsDirectory
{
    /// Account name and role from the session.
    Task<SessionUser> CurrentUserAsync(CancellationToken cancellation = default);

    /// Which agent features are switched on for the account.
    Task<FeatureAccess> FeatureAccessAsync(CancellationToken cancellation = default);

    /// Chat models selectable for the agent.
    Task<IReadOnlyList<ModelOption>> ModelsAsync(CancellationToken cancellation = default);

    /// Account projects selectable for the agent.
    Task<IReadOnlyList<ProjectOption>> ProjectsAsync(CancellationToken cancellation = default);

    /// Principals who can be granted access to the agent.
    Task<IReadOnlyList<AccessCandidate>> AccessCandidatesAsync(string agentId, CancellationToken cancellation = default);

    /// Published versions of a scenario selectable in a run button.
    Task<IReadOnlyList<WorkflowVersion>> WorkflowVersionsAsync(string scenarioId, CancellationToken cancellation = default);

    /// Input fields of a scenario version's manual start.
    Task<IReadOnlyList<WorkflowRunField>> WorkflowRunFieldsAsync(string scenarioId, CancellationToken cancellation = default);

    /// Plugins that have skills, with which ones are currently switched on.
    Task<IReadOnlyList<AccountPlugin>> AccountPluginsAsync(CancellationToken cancellation = default);

    /// Account integrations with the exposed capability types.
    Task<IReadOnlyList<AccountIntegration>> AccountIntegrationsAsync(CancellationToken cancellation = default);

    /// Service accounts of the organization.
    Task<IReadOnlyList<ServiceAccount>> ServiceAccountsAsync(CancellationToken cancellation = default);

    /// Uploads a profile-image file and returns its gateway path.
    Task<string> UploadFileAsync(string name, string contentType, byte[] data, CancellationToken cancellation = default);
}
