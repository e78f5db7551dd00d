/*
 * Defines the immutable records that make up a parsed chat message: reasoning steps, attachments,
 * files and the pause state of an interrupted agent turn, all held by MessageContent.
 * ContentAttachment can serialize itself to an attachment tag and be built from an uploaded file.
 * PauseState is read from a JSON node. MessageContent passes every list it is given through
 * ValueList.From, and its Parse hands the raw text to ContentParser.
 */
using System.Collections.Immutable;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

public sealed record ReasoningStep(string Id, string Title, string Text)
{
    public string? StepId { get; init; }

    /// <summary>
    /// Steps count as complete unless a creator sets this to false.
    /// </summary>
    public bool IsComplete { get; init; } = true;
}

public sealed record ContentAttachment(string Uid, string Name, string Url)
{
    public string? FileId { get; init; }
    public string? ThumbnailFileId { get; init; }
    public string? MimeType { get; init; }
    public double? Duration { get; init; }
    public string? Resolution { get; init; }

    /// <summary>
    /// Falls back in order: a non-empty Uid, then FileId, then Url; with Uid "" and FileId null the
    /// Url is the id.
    /// </summary>
    public string Id => Uid.Length != 0 ? Uid : FileId ?? Url;

    /// <summary>
    /// Lowercasing first lets "Image/PNG" match the ordinal prefix check; a null MimeType gives
    /// false.
    /// </summary>
    public bool IsImage => MimeType?.ToLowerInvariant().StartsWith("image/", StringComparison.Ordinal) ?? false;

    /// <summary>
    /// A fresh GUID becomes the uid when none is passed, and Url is built from the file id;
    /// Duration and Resolution stay null.
    /// </summary>
    public static ContentAttachment From(UploadedFile file, string? uid = null) => new(uid ?? Guid.NewGuid().ToString(), file.Name, FileLinks.ContentPath(file.Id))
    {
        FileId = file.Id, ThumbnailFileId = file.ThumbnailFileId, MimeType = file.ContentType,
    };

    /// <summary>The serialized attachment tag.</summary>
    public string Tag
    {
        get
        {
            // The three required attributes always come first in this order, and the optional ones
            // follow only when set.
            var attributes = new List<string>
            {
                $"uid=\"{Escaped(Uid)}\"", $"name=\"{Escaped(Name)}\"", $"url=\"{Escaped(Url)}\"",
            };
            if (Duration is { } duration)
            {
                // Whole values print without a fraction, so 12.0 gives "12" while 12.5 gives
                // "12.5"; the 1e15 bound keeps the cast to long well inside its range, and NaN or
                // infinity take the "R" branch because the equality or bound fails.
                var text = Math.Round(duration) == duration && Math.Abs(duration) < 1e15
                    ? ((long)duration).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : duration.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                // The formatted number contains no quote or angle bracket, so it is not escaped.
                attributes.Add($"duration=\"{text}\"");
            }
            if (Resolution is not null)
            {
                attributes.Add($"resolution=\"{Escaped(Resolution)}\"");
            }
            if (FileId is not null)
            {
                attributes.Add($"file_id=\"{Escaped(FileId)}\"");
            }
            if (ThumbnailFileId is not null)
            {
                attributes.Add($"thumbnail_file_id=\"{Escaped(ThumbnailFileId)}\"");
            }
            if (MimeType is not null)
            {
                attributes.Add($"mime_type=\"{Escaped(MimeType)}\"");
            }
            return $"<attachment {string.Join(" ", attributes)} />";
        }
    }

    /// <summary>Keep a name from terminating the tag early.</summary>
    private static string Escaped(string value) => value
        .Replace("\"", "&quot;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal);
}

public sealed record ContentFile(string FileId, string Name)
{
    /// <summary>
    /// Computed once at construction from the last non-empty dot segment, so "Report.PDF" gives
    /// "pdf" and a name without a dot gives ""; a with-expression copies this value instead of
    /// recomputing it.
    /// </summary>
    public string FileExtension { get; } = Name.Contains('.')
        ? (Name.Split('.', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.ToLowerInvariant() ?? "")
        : "";

    public string Id => FileId;
}

public sealed record PauseState(string Kind, string InterruptId)
{
    public string? TurnId { get; init; }

    public PauseStatus Status { get; init; }

    public string Prompt { get; init; } = "";

    public string? Answer { get; init; }

    public AgentQuestion? Question { get; init; }

    /// <summary>
    /// Hyphens become underscores before parsing, so both spellings of a kind match the same value;
    /// the result is nullable.
    /// </summary>
    public MediaPauseKind? MediaPauseKind => RawValues.Parse<MediaPauseKind>(Kind.Replace('-', '_'));

    internal static PauseState? FromJson(JsonNode? json)
    {
        // Only nodes whose type is exactly "interrupt" describe a pause.
        if (Json.Str(Json.At(json, "type")) != "interrupt")
        {
            return null;
        }
        var kind = JsonReading.NonBlank(Json.At(json, "kind"));
        var interruptId = JsonReading.NonBlank(Json.At(json, "interrupt_id"));
        // Kind and interrupt id are required and must be non-blank; without either, no pause is
        // returned.
        if (kind is null || interruptId is null)
        {
            return null;
        }
        // A missing or unrecognized status falls back to the enum default, the prompt to "", and
        // the answer comes from the nested resolution object; the question is read from the same
        // whole node.
        return new PauseState(kind, interruptId)
        {
            TurnId = JsonReading.NonBlank(Json.At(json, "turn_id")),
            Status = RawValues.Parse<PauseStatus>(Json.Str(Json.At(json, "status"))) ?? default,
            Prompt = Json.Str(Json.At(json, "prompt")) ?? "",
            Answer = JsonReading.NonBlank(Json.At(Json.At(json, "resolution"), "answer")),
            Question = AgentQuestion.FromJson(json),
        };
    }
}

public sealed record MessageContent
{
    /// <summary>
    /// Backing lists start empty, so the getters never return null even when an initializer omits a
    /// property.
    /// </summary>
    private readonly ValueList<ReasoningStep> reasoning = [];
    private readonly ValueList<ContentAttachment> attachments = [];
    private readonly ValueList<ContentFile> files = [];
    private readonly ValueList<AgentCard> agents = [];
    private readonly ValueList<ActivityItem> activities = [];
    private readonly ValueList<MediaArtifact> media = [];

    public string Text { get; init; } = "";

    public IReadOnlyList<ReasoningStep> Reasoning
    {
        get => reasoning;
        init => reasoning = ValueList.From(value);
    }

    public IReadOnlyList<ContentAttachment> Attachments
    {
        get => attachments;
        init => attachments = ValueList.From(value);
    }

    public IReadOnlyList<ContentFile> Files
    {
        get => files;
        init => files = ValueList.From(value);
    }

    public IReadOnlyList<AgentCard> Agents
    {
        get => agents;
        init => agents = ValueList.From(value);
    }

    public PauseState? Pause { get; init; }

    public IReadOnlyList<ActivityItem> Activities
    {
        get => activities;
        init => activities = ValueList.From(value);
    }

    public IReadOnlyList<MediaArtifact> Media
    {
        get => media;
        init => media = ValueList.From(value);
    }

    /// <summary>Parses raw message content.</summary>
    public static MessageContent Parse(string content, bool isStreaming = false) =>
        new ContentParser(content, isStreaming).Run();
}
