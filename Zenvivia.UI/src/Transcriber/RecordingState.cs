/*
 * Nested records model recording states; only Ready carries a path, only Failed a message.
 */
namespace Zenvivia.UI.Transcriber;

public abstract record RecordingState
{
    public sealed record Idle : RecordingState;

    public sealed record Loading : RecordingState;

    public sealed record Ready(string Path) : RecordingState;

    public sealed record Failed(string Message) : RecordingState;
}
