/*
 * Holds the link's current phase as a kind, plus an optional retry time and reason; the static
 * members build each phase so callers need not pass the optional fields by hand.
 */
namespace Zenvivia.UI.Local;

/// <summary>Где находимся по каналу к Нейроключу. Сеть — деталь, не состояние окна.</summary>
public readonly record struct LinkState(
    LinkStateKind Kind,
    DateTimeOffset? RetryAt = null,
    OfflineReason? Reason = null)
{
    public static LinkState Stopped => new(LinkStateKind.Stopped);
    public static LinkState SignedOut => new(LinkStateKind.SignedOut);
    public static LinkState Connecting => new(LinkStateKind.Connecting);
    public static LinkState Online => new(LinkStateKind.Online);
    public static LinkState Disabled => new(LinkStateKind.Disabled);
    public static LinkState UpdateRequired => new(LinkStateKind.UpdateRequired);
    /// <summary>
    /// Only this factory fills RetryAt and Reason; every other factory leaves both null.
    /// </summary>
    public static LinkState Offline(DateTimeOffset retryAt, OfflineReason reason)
        => new(LinkStateKind.Offline, retryAt, reason);
}
