namespace Zenvivia.Core.Transcriber;

/// <summary>Who attended the meeting, split by how we know it: <c>Telemost</c> holds the people known
/// from the call itself; <c>Voices</c> holds the people known as speakers. Either field may be empty — they
/// are independent notions that the meeting's speaker list is resolved against.</summary>
public sealed record ParticipantGroups(ValueArray<MeetingSpeaker> Telemost, ValueArray<MeetingSpeaker> Voices) {
    /// <summary>
    /// Both groups are empty, as used when neither the call nor voice attendance is known.
    /// </summary>
    public static ParticipantGroups Empty { get; } = new(ValueArray.Create<MeetingSpeaker>(), ValueArray.Create<MeetingSpeaker>());
}
