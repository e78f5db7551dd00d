using System.Text.Json;
using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Agents;

/// <summary>
/// One workflow the agent session may run — a saved scenario identified by its scenario id and
/// human-readable name.
/// </summary>
public sealed record WorkflowBinding(string ScenarioId, string Name)
{
    public string Description { get; init; } = "";

    public bool Enabled { get; init; } = true;

    /// <summary>The workflow's WhenToUse hint; empty when none is declared.</summary>
    public string WhenToUse { get; init; } = "";

    public string? PinnedVersionId { get; init; }

    public int? PinnedVersion { get; init; }

    /// <summary>
    /// Defaults to true only when the record is built directly. FromJson reads a missing
    /// "published" key as false, unlike Enabled and Available, which both stay true when absent.
    /// </summary>
    public bool Published { get; init; } = true;

    public bool Available { get; init; } = true;

    public string? Reason { get; init; }

    public static WorkflowBinding? FromJson(JsonNode? json)
    {
        string? id = AgentsJson.Filled(json, "scenario_id");
        if (id == null) return null;
        // Without a non-empty scenario_id there is nothing to bind, so the entry is dropped as
        // null. A missing or empty name falls back to the id, so Name is never empty.
        return new WorkflowBinding(id, AgentsJson.Filled(json, "name") ?? id)
        {
            Description = AgentsJson.Text(json, "description"),
            Enabled = AgentsJson.Flag(json, "enabled", fallback: true),
            WhenToUse = AgentsJson.Text(json, "when_to_use"),
            PinnedVersionId = AgentsJson.Filled(json, "pinned_version_id"),
            PinnedVersion = AgentsJson.Whole(json, "pinned_version"),
            Published = AgentsJson.Flag(json, "published", fallback: false),
            Available = AgentsJson.Flag(json, "available", fallback: true),
            Reason = AgentsJson.Filled(json, "reason"),
        };
    }
}

/// <summary>
/// One concrete version of a workflow, identified by its own id rather than the scenario id alone.
/// </summary>
public sealed record WorkflowVersion(string Id, int Version, string Status = "")
{
    public static WorkflowVersion? FromJson(JsonNode? json)
    {
        string? id = AgentsJson.Filled(json, "id");
        int? version = AgentsJson.Whole(json, "version");
        // Both id and version are required. A version entry lacking either is skipped as null
        // rather than given a placeholder number.
        return id == null || version == null ? null : new WorkflowVersion(id, version.Value, AgentsJson.Text(json, "status"));
    }
}

/// <summary>
/// One structured input a workflow version accepts.
/// </summary>
public sealed record WorkflowRunField(string Name)
{
    /// <summary>The field's value type; "string" when none is given.</summary>
    public string Type { get; init; } = "string";

    public string Label { get; init; } = "";

    public string Description { get; init; } = "";

    public bool Required { get; init; }

    /// <summary>
    /// Kept as a JsonNode so a default keeps its JSON type (number, bool, array) instead of being
    /// forced to text.
    /// </summary>
    public JsonNode? DefaultValue { get; init; }

    /// <summary>
    /// The field's suggested values. Empty when no options were declared.
    /// </summary>
    public IReadOnlyList<string> Options { get; init; } = [];

    /// <summary>The field's display title — its Label when non-empty, otherwise its Name.</summary>
    public string Title => AgentText.TrimmedSpaces(Label).Length == 0 ? Name : AgentText.TrimmedSpaces(Label);

    public static WorkflowRunField? FromJson(JsonNode? json)
    {
        string? name = AgentsJson.Filled(json, "name");
        // A field without a name cannot be submitted, so it is skipped.
        if (name == null) return null;
        return new WorkflowRunField(name)
        {
            Type = AgentsJson.Filled(json, "type") ?? "string",
            Label = AgentsJson.Text(json, "label"),
            Description = AgentsJson.Text(json, "description"),
            Required = AgentsJson.Flag(json, "required"),
            DefaultValue = JsonReading.Detached(Json.At(json, "default")),
            Options = AgentsJson.Texts(json, "options"),
        };
    }
}

/// <summary>
/// The server's availability answer for a requested conversation slug, with the reason and a
/// suggested replacement slug when the request is rejected.
/// </summary>
public sealed record SlugCheck(bool Available)
{
    public string? Code { get; init; }

    public string? Message { get; init; }

    public string? Suggestion { get; init; }

    /// <summary>
    /// Always returns a record, never null, so callers can read Available directly. Code, Message
    /// and Suggestion stay null when the server leaves them empty.
    /// </summary>
    public static SlugCheck FromJson(JsonNode? json) => new(AgentsJson.Flag(json, "available"))
    {
        Code = AgentsJson.Filled(json, "code"),
        Message = AgentsJson.Filled(json, "message"),
        Suggestion = AgentsJson.Filled(json, "suggestion"),
    };
}

/// <summary>
/// An agent conversation as listed by the server — its own id, its title, the last update
/// timestamp, the channel it arrived on, and whether it is scheduled.
/// </summary>
public sealed record AgentChat(string Id)
{
    public string Title { get; init; } = "";

    public DateTimeOffset? UpdatedAt { get; init; }

    public AgentChannel? Channel { get; init; }

    public bool Scheduled { get; init; }

    public static AgentChat? FromJson(JsonNode? json)
    {
        // Conversations without an id are skipped as null, since the id is the only required
        // value.
        string? id = AgentsJson.Filled(json, "id");
        return id == null ? null : new AgentChat(id)
        {
            Title = AgentsJson.Text(json, "title"),
            UpdatedAt = AgentsJson.Time(json, "updated_at"),
            Channel = AgentsJson.Enum<AgentChannel>(json, "channel"),
            Scheduled = AgentsJson.Flag(json, "scheduled"),
        };
    }
}
