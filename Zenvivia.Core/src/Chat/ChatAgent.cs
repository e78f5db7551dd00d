using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>An agent a person can chat with.</summary>
public sealed record ChatAgent(string Id, string Name)
{
    private readonly ValueList<string> starters = [];

    /// <summary>What the agent does; may be empty.</summary>
    public string Description { get; init; } = "";

    /// <summary>The agent's icon, when any.</summary>
    public string? Icon { get; init; }

    /// <summary>Suggested prompts to start a chat with.</summary>
    public IReadOnlyList<string> Starters
    {
        get => starters;
        init => starters = ValueList.From(value);
    }

    /// <summary>The model the agent talks through; may be empty.</summary>
    public string ModelId { get; init; } = "";

    /// <summary>The agent's project, when any.</summary>
    public string? ProjectId { get; init; }

    /// <summary>Whether masking is enabled for the agent.</summary>
    public bool IsMaskingEnabled { get; init; }

    /// <summary>What the caller may do with the agent, when stated.</summary>
    public string? Level { get; init; }

    /// <summary>Whether the caller may reconfigure the agent.</summary>
    public bool CanEdit { get; init; }

    /// <summary>Who created the agent, when stated.</summary>
    public string? OwnerName { get; init; }

    /// <summary>How many chats with the agent the caller's account holds.</summary>
    public long ChatCount { get; init; }

    internal static ChatAgent? FromJson(JsonNode? json)
    {
        // An agent without a non-blank id is dropped entirely. A missing name becomes an empty
        // string instead.
        var id = JsonReading.NonBlank(Json.At(json, "id"));

        return id is null ? null : new(id, Json.Str(Json.At(json, "name")) ?? "")
        {
            // Description and ModelId fall back to empty strings. Icon, ProjectId, Level and
            // OwnerName go through NonBlank, so an absent or blank value leaves them null.
            Description = Json.Str(Json.At(json, "description")) ?? "",
            Icon = JsonReading.NonBlank(Json.At(json, "icon")),
            Starters = JsonReading.Strings(Json.At(json, "starters")) ?? [],
            ModelId = Json.Str(Json.At(json, "model_id")) ?? "",
            ProjectId = JsonReading.NonBlank(Json.At(json, "project_id")),
            IsMaskingEnabled = Json.Bool(Json.At(json, "masking_enabled")) ?? false,
            Level = JsonReading.NonBlank(Json.At(json, "level")),
            CanEdit = Json.Bool(Json.At(json, "can_edit")) ?? false,
            OwnerName = JsonReading.NonBlank(Json.At(json, "owner_name")),
            ChatCount = Json.Int(Json.At(json, "thread_count")) ?? 0,
        };
    }
}
