namespace Zenvivia.Core.Chat;

/// Window commands a voice turn carries out locally.
public enum VoiceLocalEvent
{
    About,
    Closed,
    NoWindow,
    Larger,
    Smaller,
    Wider,
    Taller,
    Full,
    Reset,
    Left,
    Right,
    Up,
    Down,
    Center,
}

/// What voice mode is busy with.
public enum VoicePhase
{
    Idle,
    Connecting,
    Listening,
    Thinking,
    Speaking,
    Error,
}

/// Who said a voice message.
// VoiceRole: the fuller copy in VoiceMessage.cs is built.

// VoiceShowKind: built from VoiceShow.cs (same members).

/// Voice mode: configuration, sessions, saved turns, recognition, replies and speech.
public interface IVoiceModeService
{
    Task<VoiceModeConfig> ConfigAsync(CancellationToken cancellation = default);

    Task StartSessionAsync(VoiceSession session, CancellationToken cancellation = default);

    /// <summary>
    /// A turn handled locally as a window command is still saved, so the session history stays
    /// complete.
    /// </summary>
    Task<string> SaveLocalTurnAsync(VoiceSession session, string turnId, string utterance, VoiceLocalEvent localEvent, CancellationToken cancellation = default);

    Task<string> TranscribeAsync(byte[] wav, CancellationToken cancellation = default);

    /// <summary>
    /// The message list is sent with each reply request.
    /// </summary>
    IAsyncEnumerable<VoiceReplyEvent> ReplyAsync(IReadOnlyList<VoiceMessage> messages, VoiceSession session, string turnId, CancellationToken cancellation = default);

    /// <summary>
    /// previousText and previousRequestIds link this piece of speech to the ones before it, so
    /// consecutive pieces sound continuous.
    /// </summary>
    Task<VoiceSpeech> SpeechAsync(string text, string previousText, IReadOnlyList<string> previousRequestIds, CancellationToken cancellation = default);
}
