namespace Zenvivia.Core.Chat;

/// The state of a chat's current turn.
public enum CurrentTurnStatus
{
    Running,
    AwaitingClarification,
    Cancelling,
    Done,
}

/// Why a conversation's screen-off ended.
public enum ScreenOffReason {
    /// Switched off in the chat's options.
    ChatOff,

    /// Nothing left to keep the display awake for.
    NoApps,

    /// Switched off in the app's settings, which applies to every conversation at once.
    SettingsOff
}

/// Chat turns: sending, reading back and resuming the stream, and cancelling.
public interface ITurnService
{
    IAsyncEnumerable<TurnFrame> SendAsync(TurnRequest request, CancellationToken cancellation = default);

    Task<CurrentTurn> CurrentAsync(string chatId, CancellationToken cancellation = default);

    /// <summary>
    /// Picks the stream up after the position named by since, so a dropped connection need not
    /// restart the turn.
    /// </summary>
    IAsyncEnumerable<TurnFrame> ResumeAsync(string chatId, string since, CancellationToken cancellation = default);

    /// <summary>
    /// The bool reports whether the cancel was accepted.
    /// </summary>
    Task<bool> CancelAsync(string chatId, CancellationToken cancellation = default);
}
