namespace Zenvivia.Core.Chat;

/// A connected speech-recognition socket: audio chunks out, turn events in.
public interface ISpeechSocket
{
    IAsyncEnumerable<SpeechSocketEvent> Events { get; }

    /// <summary>
    /// Sends one audio chunk. Chunks should go in recording order.
    /// </summary>
    Task SendAsync(byte[] data, CancellationToken cancellation = default);

    /// <summary>
    /// Ends the recognition session.
    /// </summary>
    void Close();
}

/// Opens a speech socket for a request.
public interface ISpeechSocketTransport
{
    ISpeechSocket Connect(HttpRequest request);
}
