/*
 * A speaker name is picked either as a participant by Id or as a free-text display name.
 */
namespace Zenvivia.Core.Transcriber;

public abstract record SpeakerNameSelection {
    public sealed record Participant(string Id) : SpeakerNameSelection;
    public sealed record DisplayName(string Name) : SpeakerNameSelection;
}
