namespace Zenvivia.Core.Local;

/// <summary>Where the device link to the server stands.</summary>
public abstract record LinkState
{
    public sealed record Stopped : LinkState;

    public sealed record SignedOut : LinkState;

    public sealed record Connecting : LinkState;

    public sealed record Online : LinkState;

    /// <summary>Not reachable now; the next attempt is due at <paramref name="RetryAt"/>.</summary>
    public sealed record Offline(DateTimeOffset RetryAt, OfflineReason Reason) : LinkState;

    public sealed record Disabled : LinkState;

    public sealed record UpdateRequired : LinkState;
}
