namespace Zenvivia.Core.Chat;

/// How the conversation's replies are played back.
public interface ISpeechPlayer
{
    /// Whether something is being spoken now.
    bool IsPlaying { get; }

    /// Whether playback is echo-cancelled, so the microphone need not be muted while it plays.
    bool IsEchoFree { get; }

    /// Opens the output; nothing speaks until the first enqueue.
    void Start(Action<double> onLevel, Action onDrained);

    /// Decodes compressed speech into a playable clip.
    Task<SpeechClip> PrepareAsync(byte[] audio);

    /// Queues one prepared piece to be played after whatever precedes it.
    void Enqueue(SpeechClip clip);

    /// Switches to silence immediately.
    void Clear();

    /// Releases the output.
    void ShutDown();
}
