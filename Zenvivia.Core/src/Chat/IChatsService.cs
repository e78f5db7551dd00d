namespace Zenvivia.Core.Chat;

/// The account's chats.
public interface IChatsService
{
    /// The account's conversations, newest activity first.
    Task<IReadOnlyList<ChatInfo>> ListAsync(CancellationToken cancellation = default);

    /// The display status of each of the named chats, in one batch.
    Task<IReadOnlyDictionary<string, ChatStatus>> StatusesAsync(IReadOnlyList<string> chatIds, CancellationToken cancellation = default);

    /// Up to `limit` visible messages before the cursor, oldest first. HasMore says whether anything older remains.
    Task<ChatHistoryPage> HistoryAsync(string chatId, int limit, string? before, CancellationToken cancellation = default);

    /// Sets the chat's display title.
    Task RenameAsync(string chatId, string title, CancellationToken cancellation = default);

    /// Deletes the chat.
    Task DeleteAsync(string chatId, CancellationToken cancellation = default);

    /// Pins or unpins the chat.
    Task<bool> TogglePinAsync(string chatId, CancellationToken cancellation = default);

    /// Records that the conversation was opened, and returns its status.
    Task<ChatStatus> MarkViewedAsync(string chatId, CancellationToken cancellation = default);
}
