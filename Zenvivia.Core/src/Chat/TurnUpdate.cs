namespace Zenvivia.Core.Chat;

/// <summary>
/// One thing <see cref="TurnSession"/> reports: either the turn moving (an event) or the
/// connection changing underneath it.
/// </summary>
public abstract record TurnUpdate
{
    /// <summary>
    /// Private so only the nested records can derive: Event, Reconnecting, Reconnected and
    /// Restarted are the only kinds a consumer has to handle.
    /// </summary>
    private TurnUpdate()
    {
    }

    /// <summary>An event from the running turn.</summary>
    /// <param name="Value">The event itself.</param>
    public sealed record Event(TurnEvent Value) : TurnUpdate;

    /// <summary>
    /// The connection was lost and another attempt is about to begin.
    /// </summary>
    /// <param name="Attempt">This attempt's number, from 1.</param>
    /// <param name="MaxAttempts">The most this session will make.</param>
    public sealed record Reconnecting(int Attempt, int MaxAttempts) : TurnUpdate;

    /// <summary>The connection was regained and the turn resumed.</summary>
    public sealed record Reconnected() : TurnUpdate;

    /// <summary>
    /// The turn was started again from the beginning after the connection was lost.
    /// </summary>
    public sealed record Restarted() : TurnUpdate;
}
