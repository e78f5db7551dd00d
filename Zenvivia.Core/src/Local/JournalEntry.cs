/*
 * Records one desktop action with its outcome and converts it to and from JSON. The Json property
 * builds the stored form. Its required keys are always present, and optional keys appear only when
 * their value is set. FromJson reads that form back and returns null when a required key, a
 * numeric time or a known outcome is missing. Wire builds a shorter form for sending, and both
 * writers share Name for the outcome text.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Local;

/// <summary>
/// One journal entry: a desktop action and how it ended.
/// </summary>
public sealed record JournalEntry
{
    /// <summary>
    /// Entries built without an id get a new upper-case GUID, and FromJson replaces it with the
    /// stored id.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString().ToUpperInvariant();
    public required string CallId { get; init; }
    public required string Action { get; init; }
    public required string Summary { get; init; }
    public required string WorkspaceId { get; init; }
    public string? ChatId { get; init; }
    public string? TurnId { get; init; }
    public string? Folder { get; init; }
    public string? Application { get; init; }
    public int? Rung { get; init; }
    public CallActor? Actor { get; init; }
    public ApprovalSource? ApprovedBy { get; init; }
    public required JournalOutcome Outcome { get; init; }
    public string? ErrorCode { get; init; }
    public string? Detail { get; init; }
    /// <summary>
    /// Defaults to the creation moment in UTC. Json writes it through UnixTime.Seconds and Wire
    /// through UnixTime.Rounded, so the two forms can carry different time values.
    /// </summary>
    public DateTimeOffset At { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Ok and Denied have their own names. Failed and any value outside the enum are both written
    /// as "failed".
    /// </summary>
    private static string Name(JournalOutcome outcome) => outcome switch
    {
        JournalOutcome.Ok => "ok",
        JournalOutcome.Denied => "denied",
        _ => "failed",
    };

    internal JsonObject Json
    {
        get
        {
            var json = new JsonObject
            {
                ["id"] = Id,
                ["call_id"] = CallId,
                ["action"] = Action,
                ["summary"] = Summary,
                ["workspace_id"] = WorkspaceId,
                ["outcome"] = Name(Outcome),
                ["at"] = UnixTime.Seconds(At),
            };
            // Optional fields that are null are left out instead of being written as JSON null, so
            // a stored entry carries only keys that were set.
            if (ChatId is not null)
            {
                json["chat_id"] = ChatId;
            }
            if (TurnId is not null)
            {
                json["turn_id"] = TurnId;
            }
            if (Folder is not null)
            {
                json["folder"] = Folder;
            }
            if (Application is not null)
            {
                json["app"] = Application;
            }
            // Only a null rung is skipped, so a rung of 0 is still written.
            if (Rung is { } rung)
            {
                json["rung"] = rung;
            }
            if (Actor is not null)
            {
                json["actor"] = Actor.Json;
            }
            if (ApprovedBy is { } source)
            {
                json["approved_by"] = ApprovalSources.Wire(source);
            }
            if (ErrorCode is not null)
            {
                json["error_code"] = ErrorCode;
            }
            if (Detail is not null)
            {
                json["detail"] = Detail;
            }
            return json;
        }
    }

    internal static JournalEntry? FromJson(JsonNode? node)
    {
        // Only the three exact names Name writes are accepted. Other text, or a missing key,
        // leaves outcome null, and the check below then rejects the whole entry.
        var outcome = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "outcome")) switch
        {
            "ok" => JournalOutcome.Ok,
            "denied" => JournalOutcome.Denied,
            "failed" => JournalOutcome.Failed,
            _ => (JournalOutcome?)null,
        };
        var id = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "id"));
        var callId = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "call_id"));
        var actionName = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "action"));
        var summary = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "summary"));
        var workspace = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "workspace_id"));
        // If any required key is missing, the entry is dropped as a whole rather than rebuilt in
        // part. The "at" key must also read as a number through WireJson.Number.
        if (id is null || callId is null || actionName is null || summary is null || workspace is null || outcome is null
            || WireJson.Number(Zenvivia.Core.Json.At(node, "at")) is not { } at)
        {
            return null;
        }
        // Optional keys are read the same way the Json property writes them. The rung is kept only
        // when WireJson.Whole yields a value. The time is turned back into a DateTimeOffset with
        // UnixTime.From.
        return new JournalEntry
        {
            Id = id,
            CallId = callId,
            Action = actionName,
            Summary = summary,
            WorkspaceId = workspace,
            ChatId = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "chat_id")),
            TurnId = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "turn_id")),
            Folder = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "folder")),
            Application = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "app")),
            Rung = WireJson.Whole(Zenvivia.Core.Json.At(node, "rung")) is { } rung ? (int)rung : null,
            Actor = CallActor.FromJson(Zenvivia.Core.Json.At(node, "actor")),
            ApprovedBy = ApprovalSources.Parse(Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "approved_by"))),
            Outcome = outcome.Value,
            ErrorCode = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "error_code")),
            Detail = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "detail")),
            At = UnixTime.From(at),
        };
    }

    /// <summary>The entry in its shorter wire form.</summary>
    internal JsonObject Wire
    {
        get
        {
            // Unlike Json, this leaves out the workspace, chat, turn, folder, rung, error code and
            // detail.
            var wire = new JsonObject
            {
                ["id"] = Id,
                ["call_id"] = CallId,
                ["action"] = Action,
                ["summary"] = Summary,
                ["outcome"] = Name(Outcome),
                ["at"] = UnixTime.Rounded(At),
            };
            // Only the actor, the approval source and the app are added as optional keys, each
            // under the same name Json uses.
            if (Actor is not null)
            {
                wire["actor"] = Actor.Json;
            }
            if (ApprovedBy is { } source)
            {
                wire["approved_by"] = ApprovalSources.Wire(source);
            }
            if (Application is not null)
            {
                wire["app"] = Application;
            }
            return wire;
        }
    }
}
