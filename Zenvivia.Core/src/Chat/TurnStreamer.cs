namespace Zenvivia.Core.Chat;

/// <summary>
/// Runs a turn: starts it, or attaches to a chat whose reply is already going.
/// </summary>
public sealed partial class TurnStreamer(
    ITurnService service,
    ReconnectPolicy? policy = null,
    Func<TimeSpan, CancellationToken, Task>? sleep = null)
{
    private readonly ITurnService service = service;
    private readonly ReconnectPolicy policy = policy ?? new ReconnectPolicy();
    /// <summary>
    /// Defaults to Task.Delay; a caller can supply its own wait, which then controls every pause
    /// the streamer takes.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> sleep = sleep ?? Task.Delay;

    /// <summary>
    /// Reconnects to a chat that is still going. The conversation text is
    /// already in the transcript, so there is nothing to send.
    /// </summary>
    public IAsyncEnumerable<TurnUpdate> AttachAsync(
        string chatId,
        string? since,
        CancellationToken cancellation = default) =>
        RunAsync(chatId, null, since, true, cancellation);

    /// <summary>
    /// Starts a new turn by sending the request, with no resume point and attach off.
    /// </summary>
    public IAsyncEnumerable<TurnUpdate> StartAsync(
        TurnRequest request,
        CancellationToken cancellation = default) =>
        RunAsync(request.ChatId, request, null, false, cancellation);
}
