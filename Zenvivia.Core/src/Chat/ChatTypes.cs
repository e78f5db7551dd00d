/*
 * Turns server JSON objects into immutable records for chat status, chat metadata and stored
 * messages. ChatInfo.FromJson passes its whole entry to ChatStatus.FromJson, so the status keys
 * sit beside the chat's own keys rather than under a nested object. StoredMessage.FromJson reads
 * first from the last element of a message's "versions" array and falls back to the message's own
 * fields. Absent or unparseable values become defaults such as Idle, Viewed, the Unix epoch, false
 * or an empty string.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

public sealed record ChatStatus
{
    /// <summary>
    /// Both parameters are optional, so the bare new() in FromJson starts from Idle and Viewed
    /// before the initializer replaces them.
    /// </summary>
    public ChatStatus(
        ChatRunStatus Run = ChatRunStatus.Idle,
        ChatDisplayStatus Display = ChatDisplayStatus.Viewed)
    {
        this.Run = Run;
        this.Display = Display;
    }

    public ChatRunStatus Run { get; init; }
    public ChatDisplayStatus Display { get; init; }
    public DateTimeOffset? StatusUpdatedAt { get; init; }
    public DateTimeOffset? LastActivityAt { get; init; }
    public DateTimeOffset? ViewedAt { get; init; }
    public string? Detail { get; init; }

    /// <summary>
    /// Only Queued, Running and Cancelling count as active; Idle and every other run state do not.
    /// </summary>
    public bool IsActive => Run is ChatRunStatus.Queued or ChatRunStatus.Running or ChatRunStatus.Cancelling;

    /// <summary>
    /// Reads "run_status", "display_status" and the status timestamps from the same object that
    /// holds the chat's id and title. A run status that fails to parse becomes Idle.
    /// </summary>
    internal static ChatStatus FromJson(JsonNode? json) => new()
    {
        Run = RawValues.Parse<ChatRunStatus>(Json.Str(Json.At(json, "run_status"))) ?? ChatRunStatus.Idle,
        Display = RawValues.Parse<ChatDisplayStatus>(Json.Str(Json.At(json, "display_status"))) ?? ChatDisplayStatus.Viewed,
        StatusUpdatedAt = JsonReading.EpochSeconds(Json.At(json, "status_updated_at")),
        LastActivityAt = JsonReading.EpochSeconds(Json.At(json, "last_activity_at")),
        ViewedAt = JsonReading.EpochSeconds(Json.At(json, "viewed_at")),
        Detail = JsonReading.NonBlank(Json.At(json, "status_detail")),
    };
}

/// <summary>One chat entry (metadata only).</summary>
public sealed record ChatInfo(string Id, string Title)
{
    public bool IsPinned { get; init; }
    /// <summary>
    /// A chat with no timestamp gets the Unix epoch, so an ascending date sort puts it first.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UnixEpoch;
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UnixEpoch;
    public ChatStatus Status { get; init; } = new();
    public string? OwnerId { get; init; }
    public string? ProjectId { get; init; }
    public string? AgentId { get; init; }
    public string? WorkspaceId { get; init; }
    public string? OwnerName { get; init; }
    public bool IsReadOnly { get; init; }
    public string? Channel { get; init; }
    public bool IsScheduled { get; init; }

    internal static ChatInfo? FromJson(JsonNode? json)
    {
        var id = JsonReading.NonBlank(Json.At(json, "id"));
        // A blank or absent id drops the whole entry, so callers must skip null results.
        if (id is null)
        {
            return null;
        }

        return new ChatInfo(id, Json.Str(Json.At(json, "title")) ?? "")
        {
            IsPinned = Json.Bool(Json.At(json, "pinned")) ?? false,
            CreatedAt = JsonReading.EpochSeconds(Json.At(json, "created_at")) ?? DateTimeOffset.UnixEpoch,
            UpdatedAt = JsonReading.EpochSeconds(Json.At(json, "updated_at")) ?? DateTimeOffset.UnixEpoch,
            Status = ChatStatus.FromJson(json),
            OwnerId = JsonReading.NonBlank(Json.At(json, "user_id")),
            ProjectId = JsonReading.NonBlank(Json.At(json, "project_id")),
            AgentId = JsonReading.NonBlank(Json.At(json, "agent_id")),
            WorkspaceId = JsonReading.NonBlank(Json.At(json, "workspace_id")),
            OwnerName = JsonReading.NonBlank(Json.At(json, "user_name")),
            IsReadOnly = Json.Bool(Json.At(json, "read_only")) ?? false,
            Channel = JsonReading.NonBlank(Json.At(json, "channel")),
            IsScheduled = Json.Bool(Json.At(json, "scheduled")) ?? false,
        };
    }
}

/// <summary>One message as retrieved from the server.</summary>
public sealed record StoredMessage(ChatRole Role, string Content)
{
    private readonly ValueList<JsonNode> fileNotices = ValueList.Create<JsonNode>();
    public string? Id { get; init; }
    public string? Model { get; init; }
    public bool IsAutoModel { get; init; }
    public string? Status { get; init; }

    public IReadOnlyList<JsonNode> FileNotices
    {
        get => fileNotices;
        init => fileNotices = ValueList.From(value);
    }

    internal static StoredMessage? FromJson(JsonNode? json)
    {
        // A role that does not parse rejects the message entirely instead of defaulting it.
        if (RawValues.Parse<ChatRole>(Json.Str(Json.At(json, "role"))) is not { } role)
        {
            return null;
        }

        JsonNode? latestVersion = Json.Arr(Json.At(json, "versions")).LastOrDefault();
        // The choice depends on whether the latest version has the key, not on its value. A
        // version that carries "modelMode" overrides the top-level field even when the two values
        // differ.
        JsonNode? mode = JsonReading.Has(latestVersion, "modelMode")
            ? Json.At(latestVersion, "modelMode")
            : Json.At(json, "modelMode");
        JsonNode? notices = JsonReading.Has(latestVersion, "file_stop_notices")
            ? Json.At(latestVersion, "file_stop_notices")
            : Json.At(json, "file_stop_notices");
        // Content comes from the latest version, then from the message itself, then falls back to
        // an empty string.
        return new StoredMessage(
            role,
            Text(Json.At(latestVersion, "content")) ?? Text(Json.At(json, "content")) ?? "")
        {
            Id = JsonReading.NonBlank(Json.At(json, "id")),
            Model = JsonReading.NonBlank(Json.At(latestVersion, "model")) ?? JsonReading.NonBlank(Json.At(json, "model")),
            IsAutoModel = Json.Str(mode) == "auto",
            Status = JsonReading.NonBlank(Json.At(json, "status")),
            FileNotices = [.. Json.Arr(notices).Select(notice => JsonReading.Detached(notice)!)],
        };
    }

    /// <summary>
    /// Array content is concatenated with no separator, and each part is either a plain string or
    /// an object with a "text" field. For example, ["Hi ", {"text":"there"}] yields "Hi there".
    /// Parts matching neither form add nothing, because string.Concat treats null as empty.
    /// </summary>
    private static string? Text(JsonNode? value) => value switch
    {
        JsonArray parts => string.Concat(
            parts.Select(part => Json.Str(part) ?? Json.Str(Json.At(part, "text")))),
        _ => Json.Str(value),
    };
}
