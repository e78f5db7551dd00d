namespace Zenvivia.Core.Chat;

/// <summary>
/// Events a conversation surface raises to its host about the life of one turn:
/// the provider call has opened and it has closed.
/// </summary>
public abstract record ConversationSignal(string ChatId)
{
    /// <summary>The provider call for <see cref="ChatId"/> has opened.</summary>
    public sealed record TurnStarted(string ChatId) : ConversationSignal(ChatId);

    /// <summary>The provider call for <see cref="ChatId"/> has closed, cleanly or not.</summary>
    public sealed record TurnFinished(string ChatId) : ConversationSignal(ChatId);
}
