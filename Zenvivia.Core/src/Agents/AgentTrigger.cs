/*
 * Maps trigger JSON onto AgentTrigger records. FromJson first checks the id, channel and kind, and
 * returns null if any of them is missing. Only then does it read the optional settings, falling
 * back to the same defaults the property initializers use. Quiet hours are kept only as a complete
 * start and end pair. IsTimed treats any kind except the enum's zero value as time-driven.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Agents;

/// <summary>Whether a trigger is time-driven — any kind other than the default one.</summary>
public static class TriggerKinds
{
    /// <summary>
    /// Compares against the zero value of TriggerKind, so renumbering the enum changes which kind
    /// counts as untimed.
    /// </summary>
    public static bool IsTimed(this TriggerKind kind)
        => kind != default(TriggerKind);
}

/// <summary>Local time window during which a trigger must not fire.</summary>
public sealed record QuietHours(string Start, string End);

/// <summary>When/how an agent should run. Fields that only one kind uses (cron,
/// intervalMinutes) stay null.</summary>
public sealed record AgentTrigger(string Id, AgentChannel Channel, TriggerKind Kind)
{
    public string Name { get; init; } = "";

    /// <summary>
    /// FromJson also falls back to true when "enabled" is missing, so keep both defaults in sync.
    /// </summary>
    public bool Enabled { get; init; } = true;

    public string Cron { get; init; }

    public int? IntervalMinutes { get; init; }

    public string Timezone { get; init; } = "";

    public QuietHours QuietHours { get; init; }

    /// <summary><c>instruction</c> runs as a user instruction.</summary>
    public string Action { get; init; } = "instruction";

    public string ScenarioId { get; init; }

    /// <summary>connector scenario inputs as user context</summary>
    public JsonFields FieldValues { get; init; } = JsonFields.Empty;

    public string Task { get; init; } = "";

    /// <summary>The target chat (<c>target.chat_id</c>).</summary>
    public string TargetChatId { get; init; }

    /// <summary>
    /// Parsed from target.external_chat_id, alongside TargetChatId from target.chat_id.
    /// </summary>
    public long? TargetPeerId { get; init; }

    public string ChatMode { get; init; } = "single";

    public bool AllowWriteTools { get; init; }

    /// <summary>
    /// When max_runs_per_day is absent, FromJson uses the same TriggerLimits constant.
    /// </summary>
    public int MaxRunsPerDay { get; init; } = TriggerLimits.DefaultRunsPerDay;

    public DateTimeOffset? LastRunAt { get; init; }

    public DateTimeOffset? NextRunAt { get; init; }

    public string LastStatus { get; init; }

    /// <summary>
    /// Like Enabled, a missing "connected" flag leaves this true.
    /// </summary>
    public bool Connected { get; init; } = true;

    /// <summary>The trigger, or <c>null</c> when id, channel or kind is missing or unknown.</summary>
    public static AgentTrigger FromJson(JsonNode json)
    {
        var id = AgentsJson.Filled(json, "id");
        var channel = AgentsJson.Enum<AgentChannel>(json, "channel");
        var kind = AgentsJson.Enum<TriggerKind>(json, "kind");

        // Stops before any optional field is read, so callers must handle null rather than a
        // partly built trigger.
        if (id is null || channel is null || kind is null) return null;

        var quiet = Json.At(json, "quiet_hours");
        // If either end is missing, QuietHours stays null rather than becoming a one-sided window.
        var start = AgentsJson.Filled(quiet, "start");
        var end = AgentsJson.Filled(quiet, "end");

        return new(id, channel.Value, kind.Value)
        {
            Name = AgentsJson.Text(json, "name"),
            Enabled = AgentsJson.Flag(json, "enabled", true),
            Cron = AgentsJson.Filled(json, "cron"),
            IntervalMinutes = AgentsJson.Whole(json, "interval_minutes"),
            Timezone = AgentsJson.Text(json, "timezone"),
            QuietHours = start is null || end is null ? null : new(start, end),
            Action = AgentsJson.Filled(json, "action") ?? "instruction",
            ScenarioId = AgentsJson.Filled(json, "scenario_id"),
            FieldValues = JsonFields.From(Json.At(json, "field_values")),
            Task = AgentsJson.Text(json, "task"),
            TargetChatId = AgentsJson.Filled(Json.At(json, "target"), "chat_id"),
            TargetPeerId = Json.Int(Json.At(Json.At(json, "target"), "external_chat_id")),
            ChatMode = AgentsJson.Filled(json, "chat_mode") ?? "single",
            AllowWriteTools = AgentsJson.Flag(json, "allow_write_tools", false),
            MaxRunsPerDay = AgentsJson.Whole(json, "max_runs_per_day") ?? TriggerLimits.DefaultRunsPerDay,
            LastRunAt = AgentsJson.Time(json, "last_run_at"),
            NextRunAt = AgentsJson.Time(json, "next_run_at"),
            LastStatus = AgentsJson.Filled(json, "last_status"),
            Connected = AgentsJson.Flag(json, "connected", true)
        };
    }
}
