/*
 * Models one generated image or video parsed from service JSON, with several identities so
 * repeated feeds about the same media can be matched. FromJson reads a JSON object, classifies its
 * status, keeps only a path-safe file id, and takes the feed's URL or derives a content path from
 * that file id. Keys yields the file, prediction and URL identities that MediaLists.Merge
 * compares. Merge then pins the earlier Id into ShownId so the visible identity survives the
 * replacement.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

public sealed record MediaArtifact(MediaKind Kind, MediaStatus Status)
{
    public string? FileId { get; init; }
    public string? Url { get; init; }
    public string? ContentType { get; init; }
    public string? ModelId { get; init; }
    public string? PredictionId { get; init; }
    public MediaFailureClass? FailureClass { get; init; }
    internal string FallbackId { get; init; } = "";
    /// <summary>
    /// Set by MediaLists.Merge to the replaced entry's Id, so an artifact keeps its visible
    /// identity when a later feed brings different keys.
    /// </summary>
    internal string? ShownId { get; init; }

    /// <summary>
    /// Falls back in order: the merged id, then the first key (file before prediction before URL),
    /// then the caller's fallback, which defaults to empty.
    /// </summary>
    public string Id => ShownId ?? Keys.FirstOrDefault() ?? FallbackId;
    public bool IsPending => Status == MediaStatus.Pending;
    /// <summary>
    /// Unknown is never failed; any other status counts as failed when it says so or has no URL, so
    /// a succeeded feed without a URL is not ready.
    /// </summary>
    public bool IsFailed => Status != MediaStatus.Unknown && (Status == MediaStatus.Failed || Url is null);
    public bool IsReady => !IsPending && !IsFailed;
    /// File ids are safe to put in a path segment, so keep the opener as
    /// a last-resort identity even when a feed omits the explicit file id.
    public string? ContentFileId => FileId
        ?? (Url is { } path && path.StartsWith('/')
            && (path.Split('?', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "")
                .Split('/', StringSplitOptions.RemoveEmptyEntries) is { } parts
            && Array.IndexOf(parts, "files") is var files and >= 0
            && Array.LastIndexOf(parts, "content") is var content
            && content > files + 1
            && Uri.UnescapeDataString(parts[content - 1]) is var fileId
            && IsSafeFileId(fileId) ? fileId : null);

    /// One artifact may be lifecycle feeds plus a message or tool reference;
    /// stable identifiers keep those as separate keys with one renderer.
    internal IEnumerable<string> Keys
    {
        get
        {
            // The prefixes stop a file id and a prediction id with the same text from matching
            // each other.
            if (FileId is not null) yield return $"file:{FileId}";
            if (PredictionId is not null) yield return $"prediction:{PredictionId}";
            if (Url is not null) yield return $"url:{Url}";
        }
    }

    internal static MediaArtifact? FromJson(JsonNode? json, MediaKind? kind = null, string fallbackId = "")
    {
        if (!JsonReading.IsObject(json)) return null;
        // Any other value, including a missing status, reads as succeeded, so this method never
        // produces Unknown.
        var status = Json.Str(Json.At(json, "status")) switch
        {
            "pending" => MediaStatus.Pending,
            "failed" => MediaStatus.Failed,
            _ => MediaStatus.Succeeded,
        };
        var fileId = JsonReading.NonBlank(Json.At(json, "file_id"));
        // An unsafe file id is dropped from the artifact entirely, not only from the derived path.
        var safeFileId = fileId is not null && IsSafeFileId(fileId) ? fileId : null;
        // A failed feed gets no derived content path, so it has a URL only if the feed supplied
        // one.
        var content = safeFileId is null || status == MediaStatus.Failed ? null : FileLinks.ContentPath(safeFileId);
        // An explicit kind wins; otherwise media_type "video" gives Video and anything else gives
        // Image.
        return new MediaArtifact(
            kind ?? (Json.Str(Json.At(json, "media_type")) == "video" ? MediaKind.Video : MediaKind.Image), status)
            {
            FileId = safeFileId,
            Url = SafeUrl(Json.Str(Json.At(json, "url"))) ?? content,
            ContentType = JsonReading.NonBlank(Json.At(json, "content_type")),
            ModelId = JsonReading.NonBlank(Json.At(json, "model_id")),
            PredictionId = JsonReading.NonBlank(Json.At(json, "prediction_id")),
            FailureClass = RawValues.Parse<MediaFailureClass>(Json.Str(Json.At(json, "failure_class"))),
            FallbackId = fallbackId,
            };
    }

    /// <summary>
    /// Accepts rooted paths and http or https URLs, compared case-sensitively; anything else, such
    /// as "files/x" without a leading slash, becomes null.
    /// </summary>
    private static string? SafeUrl(string? value) =>
        value is { } path && (path.StartsWith('/') || path.StartsWith("https://", StringComparison.Ordinal)
            || path.StartsWith("http://", StringComparison.Ordinal)) ? path : null;

    /// Relative content paths land inside one path segment, so slashes and
    /// dot-segments are unsafe.
    internal static bool IsSafeFileId(string value) =>
        !string.IsNullOrWhiteSpace(value) && value is not ("." or "..") && !value.Contains('/');
}
