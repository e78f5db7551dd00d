/*
 * Agent and ChannelBot are immutable records built from JSON nodes by static FromJson factories,
 * which read each field through the AgentsJson and Json helpers. Each factory returns null when
 * its key field, the agent id or the bot channel, yields nothing. Every other field falls back to
 * a default instead. Derived properties on Agent turn Scope, Status and CurrentVersionId into list
 * exactness and a publication state. ListFromJson accepts either a "bots" array or a single "bot"
 * object.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Agents;

public sealed record Agent(string Id, string Name)
{
    public string UserId { get; init; } = "";
    public string? ProjectId { get; init; }
    public string Slug { get; init; } = "";
    public string Description { get; init; } = "";
    public string Icon { get; init; } = "";
    public IReadOnlyList<string> Starters { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> PluginIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<AgentIntegration> Integrations { get; init; } = Array.Empty<AgentIntegration>();
    public AgentWorkflowMode WorkflowMode { get; init; }
    public AgentScope? Scope { get; init; }
    public AgentStatus? Status { get; init; }
    public string? CurrentVersionId { get; init; }
    public string Brief { get; init; } = "";
    public string Notes { get; init; } = "";
    public string ModelId { get; init; } = "";
    public IReadOnlyList<string> Toolsets { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SkillIds { get; init; } = Array.Empty<string>();
    /// <summary>
    /// UseMemory, MaskingEnabled and Enabled default to true, and FromJson passes true as the
    /// fallback argument for the same keys.
    /// </summary>
    public bool UseMemory { get; init; } = true;
    public bool AllowWriteTools { get; init; }
    public bool MaskingEnabled { get; init; } = true;
    public AgentSchedule? Schedule { get; init; }
    public int? MaxRunsPerDay { get; init; }
    public bool Enabled { get; init; } = true;
    public string? JournalChatId { get; init; }

    /// <summary>
    /// A null Scope is not Platform, so an agent with no scope and no current version gets false.
    /// </summary>
    public bool HasExactLists => Scope == AgentScope.Platform || CurrentVersionId is not null;

    /// <summary>
    /// Archived wins even when a version exists. Otherwise only CurrentVersionId decides, so a
    /// stored Status of Published with a null version still reports Draft, and any status with a
    /// version id reports Published.
    /// </summary>
    public AgentStatus PublicationStatus =>
        Status == AgentStatus.Archived ? AgentStatus.Archived
            : CurrentVersionId is not null ? AgentStatus.Published : AgentStatus.Draft;

    public static Agent? FromJson(JsonNode? json)
    {
        string? id = AgentsJson.Filled(json, "id");
        // Only a missing id rejects the node; every other field below has a fallback.
        if (id == null) return null;
        // WorkflowMode collapses a missing or unparsed value to the enum's zero value, while Scope
        // and Status stay null. MaxRunsPerDay is read from the nested "budget" object.
        return new Agent(id, AgentsJson.Text(json, "name"))
        {
            UserId = AgentsJson.Text(json, "user_id"),
            ProjectId = AgentsJson.Filled(json, "project_id"),
            Slug = AgentsJson.Text(json, "slug"),
            Description = AgentsJson.Text(json, "description"),
            Icon = AgentsJson.Text(json, "icon"),
            Starters = AgentsJson.Texts(json, "starters"),
            PluginIds = AgentsJson.Texts(json, "plugin_ids"),
            Integrations = AgentsJson.Items(json, "integrations", AgentIntegration.FromJson),
            WorkflowMode = AgentsJson.Enum<AgentWorkflowMode>(json, "workflow_mode").GetValueOrDefault(),
            Scope = AgentsJson.Enum<AgentScope>(json, "scope"),
            Status = AgentsJson.Enum<AgentStatus>(json, "status"),
            CurrentVersionId = AgentsJson.Filled(json, "current_version_id"),
            Brief = AgentsJson.Text(json, "brief"),
            Notes = AgentsJson.Text(json, "notes"),
            ModelId = AgentsJson.Text(json, "model_id"),
            Toolsets = AgentsJson.Texts(json, "toolsets"),
            SkillIds = AgentsJson.Texts(json, "skill_ids"),
            UseMemory = AgentsJson.Flag(json, "use_memory", true),
            AllowWriteTools = AgentsJson.Flag(json, "allow_write_tools", false),
            MaskingEnabled = AgentsJson.Flag(json, "masking_enabled", true),
            Schedule = AgentSchedule.FromJson(Json.At(json, "schedule")),
            MaxRunsPerDay = AgentsJson.Whole(Json.At(json, "budget"), "max_runs_per_day"),
            Enabled = AgentsJson.Flag(json, "enabled", true),
            JournalChatId = AgentsJson.Filled(json, "journal_chat_id")
        };
    }
}

public sealed record ChannelBot(BotChannel Channel)
{
    public string BotId { get; init; } = "";
    public string Username { get; init; } = "";
    public BotStatus Status { get; init; }
    public string? LastError { get; init; }
    /// <summary>
    /// Matches the "owner" fallback FromJson uses when group_reply_mode is absent.
    /// </summary>
    public string GroupReplyMode { get; init; } = "owner";
    public bool? ReadsGroupMessages { get; init; }

    public string Handle => "@" + (Username.Length == 0 ? BotId : Username);

    public static ChannelBot? FromJson(JsonNode? json)
    {
        BotChannel? channel = AgentsJson.Enum<BotChannel>(json, "channel");
        // The pattern unwraps the nullable channel, so a node without a parsable channel yields no
        // bot.
        if (channel is not { } bound) return null;
        // A missing or unparsed status becomes Error rather than the enum's zero value.
        return new ChannelBot(bound)
        {
            BotId = AgentsJson.Identifier(json, "bot_id") ?? "",
            Username = AgentsJson.Text(json, "bot_username"),
            Status = AgentsJson.Enum<BotStatus>(json, "status") ?? BotStatus.Error,
            LastError = AgentsJson.Filled(json, "last_error"),
            GroupReplyMode = AgentsJson.Filled(json, "group_reply_mode") ?? "owner",
            ReadsGroupMessages = Json.Bool(Json.At(json, "reads_group_messages"))
        };
    }

    internal static IReadOnlyList<ChannelBot> ListFromJson(JsonNode? json)
    {
        IReadOnlyList<ChannelBot> items = AgentsJson.Items(json, "bots", FromJson);
        // The single "bot" object is consulted only when the "bots" list comes back empty. If that
        // also yields nothing, the empty list is returned.
        if (items.Count == 0)
        {
            ChannelBot? single = FromJson(Json.At(json, "bot"));
            if (single is not null) items = new[] { single };
        }
        return items;
    }
}
