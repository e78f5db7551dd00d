namespace Zenvivia.Core.Chat;

/// Why the microphone could not be started.
public enum MicrophoneFailure
{
    /// Access to the microphone was refused.
    Denied,

    /// No usable microphone right now.
    Unavailable,
}

/// A device's microphone.
public interface IMicrophoneCapture
{
    /// Starts recording; the stream ends and releases the microphone when the record is stopped.
    Task<IAsyncEnumerable<AudioChunk>> StartAsync();

    /// Ends the active record.
    Task StopAsync();
}
