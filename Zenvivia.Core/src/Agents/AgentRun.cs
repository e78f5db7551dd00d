using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Agents;

/// <summary>A peer talking to a bot over a channel.</summary>
public sealed record ChannelPeer(long ExternalChatId)
{
    /// <summary>The @username; empty when it was not shared.</summary>
    public string Username { get; init; } = "";

    /// <summary>What the user calls themselves, when they shared a name.</summary>
    public string DisplayName { get; init; } = "";

    /// <summary>Their role on this bot.</summary>
    public PeerRole Role { get; init; } = PeerRole.Allowed;

    /// <summary>The backend's chat row id, for the shell.</summary>
    public string? ChatId { get; init; }

    /// <summary>True once their role is no longer in the bot's allowlist.</summary>
    public bool IsRevoked { get; init; }

    /// <summary>Who to call them: name, then @username, then chat id.</summary>
    public string Name
    {
        get
        {
            if (DisplayName.Length > 0) { return DisplayName; }
            // Username is stored without the "@", which is added here. InvariantCulture keeps the
            // id free of culture-specific formatting. For example, with no name or username and id
            // 42 this gives "42"; with username "ann" it gives "@ann".
            return Username.Length > 0 ? "@" + Username : ExternalChatId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A peer entry; one without an external chat id is dropped.</summary>
    public static ChannelPeer? FromJson(JsonNode? json) =>
        Json.Int(Json.At(json, "external_chat_id")) is not { } id ? null : new ChannelPeer(id)
        {
            Username = AgentsJson.Text(json, "username"),
            DisplayName = AgentsJson.Text(json, "display_name"),
            Role = AgentsJson.Enum<PeerRole>(json, "role") ?? PeerRole.Allowed,
            ChatId = AgentsJson.Filled(json, "chat_id"),
            IsRevoked = AgentsJson.Flag(json, "revoked"),
        };
}

/// <summary>The workflow an agent wants to run (<c>RunWorkflow</c>).</summary>
public sealed record RunWorkflow(string Id, string Name, int? Version = null);

/// <summary>One agent run, as the backend's agent model shapes it.</summary>
public sealed record AgentRun(string Id)
{
    public string UserId { get; init; } = "";

    /// <summary>message | schedule | manual.</summary>
    public string Trigger { get; init; } = "message";

    /// <summary>running | done | failed.</summary>
    public string Status { get; init; } = "done";

    public string? ChatId { get; init; }
    public string Summary { get; init; } = "";
    public string? Error { get; init; }

    /// <summary>When the run started.</summary>
    public DateTimeOffset? StartedAt { get; init; }

    /// <summary>Which trigger rule fired.</summary>
    public string TriggerName { get; init; } = "";

    public AgentChannel? Channel { get; init; }

    /// <summary>Who spoke, e.g. "telegram:123".</summary>
    public string? Route { get; init; }

    public RunWorkflow? Workflow { get; init; }

    /// <summary>The person this run acted for.</summary>
    public string? ExternalUser { get; init; }

    /// <summary>Credits the run used.</summary>
    public double? Credits { get; init; }

    /// <summary>Read a run; null when the backend had no id.</summary>
    public static AgentRun? FromJson(JsonNode? json)
    {
        // A run without an id is dropped as null, so a summary's LastRun is null both when no run
        // exists and when the backend sent one without an id.
        if (AgentsJson.Filled(json, "id") is not { } id) { return null; }
        var workflow = Json.At(json, "workflow");
        // The workflow is kept only when it carries its own id; its name and version are read only
        // then, and version stays null when absent.
        RunWorkflow? run = AgentsJson.Filled(workflow, "id") is { } workflowId
            ? new RunWorkflow(workflowId, AgentsJson.Text(workflow, "name"), AgentsJson.Whole(workflow, "version"))
            : null;
        // Trigger and Status fall back to the same values as the property defaults, so a sparse
        // document reads as a finished message-triggered run.
        return new AgentRun(id)
        {
            UserId = AgentsJson.Text(json, "user_id"),
            Trigger = AgentsJson.Filled(json, "trigger") ?? "message",
            Status = AgentsJson.Filled(json, "status") ?? "done",
            ChatId = AgentsJson.Filled(json, "chat_id"),
            Summary = AgentsJson.Text(json, "summary"),
            Error = AgentsJson.Filled(json, "error"),
            StartedAt = AgentsJson.Time(json, "started_at"),
            TriggerName = AgentsJson.Text(json, "trigger_name"),
            Channel = AgentsJson.Enum<AgentChannel>(json, "channel"),
            Route = AgentsJson.Filled(json, "route"),
            Workflow = run,
            ExternalUser = AgentsJson.Filled(json, "external_user"),
            Credits = Chat.JsonReading.Finite(Json.At(json, "credits")),
        };
    }
}

/// <summary>An agent, as a list row shows it.</summary>
public sealed record AgentSummary(Agent Agent)
{
    public IReadOnlyList<ChannelBot> Bots { get; init; } = [];
    public AgentRun? LastRun { get; init; }
    public string ScheduleText { get; init; } = "";
    /// <summary>
    /// Zero when the backend omits the count.
    /// </summary>
    public int TimedTriggers { get; init; }
    public AgentLevel? Level { get; init; }
    /// <summary>
    /// Null means the backend did not say, and Viewer receives it unchanged rather than as false.
    /// </summary>
    public bool? CanEdit { get; init; }
    public string OwnerName { get; init; } = "";

    public string Id => Agent.Id;

    /// <summary>The first bot, when one is bound.</summary>
    public ChannelBot? Bot => Bots.Count > 0 ? Bots[0] : null;

    /// <summary>What the signed-in user may do to this agent.</summary>
    public AgentViewer Viewer => new(Level, CanEdit);

    /// <summary>Read one; null when the document had no id.</summary>
    public static AgentSummary? FromJson(JsonNode? json)
    {
        var head = Agent.FromJson(json);
        // The summary exists only when the agent head parsed; bots, last run and rights are read
        // from the same document.
        return head is null ? null : new AgentSummary(head)
        {
            Bots = ChannelBot.ListFromJson(json),
            LastRun = AgentRun.FromJson(Json.At(json, "last_run")),
            ScheduleText = AgentsJson.Text(json, "schedule_text"),
            TimedTriggers = AgentsJson.Whole(json, "timed_triggers") ?? 0,
            Level = AgentsJson.Enum<AgentLevel>(json, "level"),
            CanEdit = Json.Bool(Json.At(json, "can_edit")),
            OwnerName = AgentsJson.Text(json, "owner_name"),
        };
    }
}
