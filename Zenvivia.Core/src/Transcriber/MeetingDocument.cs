using System.Linq;

namespace Zenvivia.Core.Transcriber;

/// <summary>One transcript line: who spoke it, the text and optional time span.</summary>
public sealed record TranscriptSegment(string Id, string Text) {
    /// <summary>Raw coordinator reference this line was made from (the source of truth).</summary>
    public string? SpeakerId { get; init; }

    /// <summary>Start time in seconds when the transcript was imported with timestamps.</summary>
    public double? StartSeconds { get; init; }

    public double? EndSeconds { get; init; }

    /// <summary>Source line index, preserved when known.</summary>
    public int? LineIndex { get; init; }

    /// <summary>Source transcript text for this turn.</summary>
    public string? SourceText { get; init; }
}

/// <summary>The editable meeting material: the distinct speakers and their lines in order.</summary>
public sealed record MeetingDocument(ValueArray<MeetingSpeaker> Speakers, ValueArray<TranscriptSegment> Segments) {
    public static MeetingDocument Empty { get; } = new(ValueArray.Create<MeetingSpeaker>(), ValueArray.Create<TranscriptSegment>());

    /// <summary>
    /// Null when no organizer is known. It is init-only, so it is set by an initializer or a
    /// with-expression.
    /// </summary>
    public string? OrganizerName { get; init; }

    public int? DurationSeconds { get; init; }

    /// <summary>The speaker that a segment was spoken by — the segment's <c>SpeakerId</c>, which is the
    /// raw coordinator reference and the source of truth — or null when the segment names nobody. Comparing
    /// the person's embedded <i>name</i> to the id is unsound: several references can share one name.</summary>
    public MeetingSpeaker? SpeakerOf(TranscriptSegment segment) {
        var id = segment.SpeakerId;
        // A segment with no SpeakerId is attributed to nobody rather than matched against any
        // speaker.
        if (id is null) return null;
        // When several speakers answer the same id, the first in Speakers order wins. Null when
        // none does.
        return Speakers.FirstOrDefault(speaker => speaker.Answers(id));
    }
}
