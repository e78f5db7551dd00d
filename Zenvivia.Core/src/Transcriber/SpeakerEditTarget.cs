namespace Zenvivia.Core.Transcriber;

/// <summary>What one speaker edit should write: the speaker slot ids it applies to, or — when none of
/// those are known yet, because the meeting's utterances were merged under an id the speaker list has
/// never seen — the person's participant records, which project back into those slots on the next load.
/// Exactly one side is empty.</summary>
public sealed record SpeakerEditTarget(ValueArray<string> SpeakerIds, ValueArray<MeetingParticipant> Participants) {
    /// <summary>
    /// Both sides are checked, since an edit with no slot ids and no participant records has
    /// nowhere to write.
    /// </summary>
    public bool IsEmpty => SpeakerIds.Count == 0 && Participants.Count == 0;
}
