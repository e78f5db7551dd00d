namespace Zenvivia.Core.Chat;

/// <summary>
/// The wait state of an assistant message, with an optional failure text.
/// </summary>
public sealed record MessageState(MessageStateKind Kind, string? Failure = null)
{
    /// <summary>
    /// Shared instances for the kinds without failure text. Record equality still makes a fresh
    /// new(MessageStateKind.Complete) equal to Complete.
    /// </summary>
    public static MessageState Complete { get; } = new(MessageStateKind.Complete);
    public static MessageState Streaming { get; } = new(MessageStateKind.Streaming);
    public static MessageState AwaitingAnswer { get; } = new(MessageStateKind.AwaitingAnswer);
    public static MessageState Cancelled { get; } = new(MessageStateKind.Cancelled);

    /// <summary>The failed case, carrying the failure text.</summary>
    public static MessageState Failed(string? failure) => new(MessageStateKind.Failed, failure);
}
