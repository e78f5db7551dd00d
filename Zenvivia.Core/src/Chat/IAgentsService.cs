namespace Zenvivia.Core.Chat;

/// How far a chat's agents list reaches.
public enum ChatAgentScope
{
    /// <summary>
    /// Same three reaches as AgentCatalogScope, declared separately for the chat side.
    /// </summary>
    Mine,
    Shared,
    System,
}

/// The agents catalog with its subcollections.
public interface IAgentsService
{
    /// Every agent of one scope.
    Task<IReadOnlyList<ChatAgent>> ListAsync(ChatAgentScope scope, CancellationToken cancellation = default);

    /// One page of an agent's chats.
    Task<IReadOnlyList<ChatInfo>> ChatsAsync(string agentId, int page, CancellationToken cancellation = default);

    /// Starts an agent thread and reserves a chat.
    Task<ChatInfo> CreateChatAsync(string agentId, string title, CancellationToken cancellation = default);
}
