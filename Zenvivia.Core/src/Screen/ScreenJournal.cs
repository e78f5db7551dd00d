using Zenvivia.Core.Chat;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Zenvivia.Core.Screen;

/// One audit entry of a GUI action: who acted, in what place, with what action, and
/// what the outcome was.
public sealed record ScreenJournalEntry
{
    public ScreenJournalEntry()
    {
        // Upper-case GUID text; an init of Id replaces it, which is how a caller's own id is kept.
        Id = Guid.NewGuid().ToString().ToUpperInvariant();
        // Local time of creation; the entry's day file is chosen from this value, not from the
        // write time.
        At = DateTimeOffset.Now;
    }

    /// The caller's id if one was given, else generated.
    public string Id { get; init; }

    public required string CallId { get; init; }

    public required string Action { get; init; }

    /// A neutral sentence written for the audit reader rather than the model.
    public required string Summary { get; init; }

    /// The place the action targeted, written as the entry's folder.
    public string? Place { get; init; }

    /// Which application the action belonged to.
    public string? ApplicationId { get; init; }

    /// The rung governing the action, when one does.
    public int? Rung { get; init; }

    public string? ChatId { get; init; }

    public string? TurnId { get; init; }

    public ScreenCallActor? Actor { get; init; }

    public ScreenApprovalSource? ApprovedBy { get; init; }

    public required ScreenJournalOutcome Outcome { get; init; }

    public string? ErrorCode { get; init; }

    public string? Detail { get; init; }

    public DateTimeOffset At { get; init; }

    /// <summary>
    /// Fractional seconds keep the milliseconds, e.g. 1700000000123 ms gives 1700000000.123.
    /// </summary>
    private double Seconds => At.ToUnixTimeMilliseconds() / 1000.0;

    /// The full GUI-side audit detail (id, action, summary, outcome, time,
    /// folder), for the journal's on-disk lines.
    public JsonObject ToJson()
    {
        // Keys in ordinal order.
        var obj = new SortedDictionary<string, System.Text.Json.Nodes.JsonNode?>(StringComparer.Ordinal)
        {
            ["id"] = Id,
            ["call_id"] = CallId,
            ["action"] = Action,
            ["summary"] = Summary,
            ["workspace_id"] = "",
            ["outcome"] = RawValues.RawValue(Outcome),
            ["at"] = Seconds,
        };

        // Optional fields are left out when null, so absent keys mean null when read back.
        if (Place != null)
        {
            obj["folder"] = Place;
        }

        if (ApplicationId != null)
        {
            obj["app"] = ApplicationId;
        }

        if (Rung is { } rung)
        {
            obj["rung"] = rung;
        }

        if (ChatId != null)
        {
            obj["chat_id"] = ChatId;
        }

        if (TurnId != null)
        {
            obj["turn_id"] = TurnId;
        }

        if (Actor != null)
        {
            obj["actor"] = new JsonObject { ["id"] = Actor.Id, ["type"] = Actor.Type };
        }

        if (ApprovedBy is { } approved)
        {
            obj["approved_by"] = RawValues.RawValue(approved);
        }

        if (ErrorCode != null)
        {
            obj["error_code"] = ErrorCode;
        }

        if (Detail != null)
        {
            obj["detail"] = Detail;
        }

        return new JsonObject(obj);
    }

    /// <summary>
    /// Returns null for the whole line when a required field is missing or when actor or
    /// approved_by is present but malformed; an absent actor or approval is fine.
    /// </summary>
    public static ScreenJournalEntry? FromJson(JsonNode json)
    {
        var actorObj = Json.At(json, "actor");

        ScreenCallActor? actor = null;
        if (actorObj != null)
        {
            var actorType = Json.Str(Json.At(actorObj, "type"));
            var actorId = Json.Str(Json.At(actorObj, "id"));
            if (actorType is null || actorId is null)
            {
                return null;
            }

            actor = new ScreenCallActor(actorType, actorId);
        }

        ScreenApprovalSource? approvedBy = null;
        if (Json.At(json, "approved_by") is { } approvedNode)
        {
            if (ScreenApprovalSources.Parse(Json.Str(approvedNode)) is not { } parsedApproval)
            {
                return null;
            }

            approvedBy = parsedApproval;
        }

        if (Json.Str(Json.At(json, "id")) is not { } id
            || Json.Str(Json.At(json, "call_id")) is not { } callId
            || Json.Str(Json.At(json, "action")) is not { } action
            || Json.Str(Json.At(json, "summary")) is not { } summary
            || RawValues.Parse<ScreenJournalOutcome>(Json.Str(Json.At(json, "outcome"))) is not { } outcome
            || JsonReading.Finite(Json.At(json, "at")) is not { } seconds)
        {
            return null;
        }

        return new ScreenJournalEntry
        {
            Id = id,
            CallId = callId,
            Action = action,
            Summary = summary,
            Place = Json.Str(Json.At(json, "folder")),
            ApplicationId = Json.Str(Json.At(json, "app")),
            Rung = Json.Int(Json.At(json, "rung")) is { } rungValue ? (int)rungValue : null,
            ChatId = Json.Str(Json.At(json, "chat_id")),
            TurnId = Json.Str(Json.At(json, "turn_id")),
            Actor = actor,
            ApprovedBy = approvedBy,
            Outcome = outcome,
            ErrorCode = Json.Str(Json.At(json, "error_code")),
            Detail = Json.Str(Json.At(json, "detail")),
            At = DateTimeOffset.UnixEpoch.AddSeconds(Math.Clamp(seconds, -6.2e10, 2.53e11)),
        };
    }

    /// The export shape: the core fields with the time rounded, plus the actor,
    /// approval and app when set.
    public System.Text.Json.Nodes.JsonNode Wire
    {
        // Place, rung, chat, turn, error and detail are not exported here.
        get
        {
            var obj = new JsonObject
            {
                ["id"] = Id,
                ["call_id"] = CallId,
                ["action"] = Action,
                ["summary"] = Summary,
                ["outcome"] = RawValues.RawValue(Outcome),
                ["at"] = ScreenMath.Rounded(Seconds),
            };

            if (Actor != null)
            {
                obj["actor"] = new JsonObject { ["type"] = Actor.Type, ["id"] = Actor.Id };
            }

            if (ApprovedBy is { } approved)
            {
                obj["approved_by"] = RawValues.RawValue(approved);
            }

            if (ApplicationId != null)
            {
                obj["app"] = ApplicationId;
            }

            return obj;
        }
    }
}

/// The screen journal: one JSONL file per local day in the given directory. Never
/// rethrows into the caller: a write that fails (disk full, access moved) is skipped,
/// and the audit keeps going.
public sealed class ScreenJournalFile : IScreenJournaling
{
    // Strings are written as raw UTF-8, not \u escapes.
    private static readonly JsonSerializerOptions LineOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly string directory;
    private readonly TimeZoneInfo timeZone;
    /// <summary>
    /// Serializes appends and reads within this instance only.
    /// </summary>
    private readonly Lock gate = new();

    public ScreenJournalFile(string directory, TimeZoneInfo? timeZone = null)
    {
        this.directory = directory;
        this.timeZone = timeZone ?? TimeZoneInfo.Local;
    }

    public Task RecordAsync(ScreenJournalEntry entry)
    {
        // The write is synchronous, so the task is already complete when returned.
        Record(entry);
        return Task.CompletedTask;
    }

    public void Record(ScreenJournalEntry entry)
    {
        try
        {
            // Serialized before taking the lock. JSON escapes newlines inside strings, so each
            // entry stays on one line, which Recent relies on.
            var line = entry.ToJson().ToJsonString(LineOptions) + "\n";
            var bytes = Encoding.UTF8.GetBytes(line);

            using (gate.EnterScope())
            {
                // Recreates the directory if it was removed; does nothing when it exists.
                Directory.CreateDirectory(directory);
                // Append mode adds to the day file. FileShare.Read lets readers open it during the
                // write.
                using var stream = new FileStream(
                    FilePath(entry.At),
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.Read);
                stream.Write(bytes);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // A failed write is skipped; the audit keeps going.
        }
    }

    /// Recently journalled `screen_*` actions, newest first, scanning day files in
    /// reverse chronological order and stopping at `limit`; unreadable files are
    /// skipped.
    public IReadOnlyList<ScreenJournalEntry> Recent(int limit)
    {
        var entries = new List<ScreenJournalEntry>();
        // A zero or negative limit gives an empty list without touching the disk.
        if (limit <= 0)
        {
            return entries;
        }

        // A directory that cannot be enumerated is an empty history, not an error.
        string[] names;
        try
        {
            names = Directory.EnumerateFiles(directory, "*.jsonl")
                .Select(Path.GetFileName)
                .OfType<string>()
                .ToArray();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return entries;
        }

        // Ordinal: the slug-dated names (year-month-day stamps) order the days
        // exactly; culture collation would scramble the dashes.
        foreach (var name in names.OrderDescending(StringComparer.Ordinal))
        {
            string[] lines;
            try
            {
                using (gate.EnterScope())
                {
                    // Under the lock so a half-written append from this instance is never read.
                    lines = File.ReadAllLines(Path.Combine(directory, name), Encoding.UTF8);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            // Lines are appended in write order, so walking backwards gives newest written first;
            // that is write order, not At order.
            for (var index = lines.Length - 1; index >= 0; index--)
            {
                // Unparseable lines, invalid entries and actions outside `screen_` are skipped and
                // don't count toward the limit.
                if (Json.Parse(lines[index]) is not { } json
                    || ScreenJournalEntry.FromJson(json) is not { } entry
                    || !entry.Action.StartsWith("screen_", StringComparison.Ordinal))
                {
                    continue;
                }

                entries.Add(entry);
                if (entries.Count == limit)
                {
                    return entries;
                }
            }
        }

        return entries;
    }

    private string FilePath(DateTimeOffset date)
    {
        // Day boundaries follow the configured zone: 23:30 UTC with a UTC+2 zone lands in the next
        // day's file.
        var local = TimeZoneInfo.ConvertTime(date, timeZone);
        return Path.Combine(
            directory,
            local.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".jsonl");
    }
}
