namespace Zenvivia.Core.Chat;

/// <summary>
/// How hard <see cref="TurnSession"/> tries to get a dropped connection back before
/// naming the loss — backoff is exponential from <see cref="BaseDelay"/>, capped at
/// <see cref="MaxDelay"/>.
/// </summary>
public sealed record ReconnectPolicy
{
    /// <summary>How many attempts to make before giving up.</summary>
    public int MaxAttempts { get; init; } = 5;

    /// <summary>The wait before the first attempt, doubled for each one after.</summary>
    public TimeSpan BaseDelay { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>The longest wait between attempts.</summary>
    public TimeSpan MaxDelay { get; init; } = TimeSpan.FromSeconds(8);

    /// <summary>The wait before starting attempt <paramref name="beforeAttempt"/>.</summary>
    public TimeSpan Delay(int beforeAttempt)
    {
        // Attempt 1 or lower gives factor 1; capping the shift at 16 keeps the long from
        // overflowing.
        var factor = 1L << Math.Min(Math.Max(beforeAttempt - 1, 0), 16);
        // Dividing avoids overflowing BaseDelay.Ticks * factor. Defaults give 0.5s, 1s, 2s, 4s,
        // 8s, then 8s.
        return BaseDelay.Ticks <= MaxDelay.Ticks / factor
            ? TimeSpan.FromTicks(BaseDelay.Ticks * factor)
            : MaxDelay;
    }
}
