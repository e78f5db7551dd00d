using System.Text.Json.Nodes;

namespace Zenvivia.Core.Transcriber;

/// <summary>
/// One line of a finished meeting transcript, optionally attributed to a
/// speaker.
/// </summary>
/// <remarks>
/// <see cref="StartSeconds"/> / <see cref="EndSeconds"/> are seconds into the
/// recording.
/// </remarks>
public sealed record TranscriptLine(int Index, string Text)
{
    /// <summary>
    /// The anonymous speaker id (<c>S01</c>, …), stable for a meeting — pseudonym
    /// only, never a real name. <see langword="null"/> when a worker didn't supply
    /// one.
    /// </summary>
    public string? SpeakerId { get; init; }

    /// <summary>
    /// The owner-resolved display name, if any. <see langword="null"/> when
    /// a speaker hasn't been named.
    /// </summary>
    public string? DisplayName { get; init; }

    /// <summary>Seconds into the recording at the start of this segment.</summary>
    public double? StartSeconds { get; init; }

    /// <summary>Seconds into the recording at the end of this segment.</summary>
    public double? EndSeconds { get; init; }

    /// <summary>
    /// Decodes one wire shape defensively — a missing/invalid <c>index</c> or
    /// <c>text</c> drops the element rather than throwing. The speaker fields
    /// are independently optional.
    /// </summary>
    internal static TranscriptLine? FromJson(JsonNode json)
    {
        // Both required fields must decode before anything else is read; a null from either helper
        // fails the pattern, so one bad field rejects the whole element.
        if (Json.Int(Json.At(json, "index")) is not { } index
            || Json.Str(Json.At(json, "text")) is not { } text)
        {
            // A null result, rather than an exception, lets the caller skip this one element while
            // other lines still load.
            return null;
        }

        // The optional fields are read after the required pair and independently of each other, so
        // one absent or unusable value doesn't affect the rest of the line.
        return new TranscriptLine((int)index, text)
        {
            SpeakerId = Json.NonEmpty(Json.At(json, "speakerId")),
            DisplayName = Json.NonEmpty(Json.At(json, "displayName")),
            StartSeconds = Json.Double(Json.At(json, "startSeconds")),
            EndSeconds = Json.Double(Json.At(json, "endSeconds")),
        };
    }
}
