namespace Zenvivia.Core.Projects;

/// <summary>Renaming, pinning and deleting chats.</summary>
public interface IProjectChatsApi
{
    Task RenameAsync(string chatId, string title, CancellationToken cancellation = default);

    Task DeleteAsync(string chatId, CancellationToken cancellation = default);

    Task<bool> TogglePinAsync(string chatId, CancellationToken cancellation = default);
}
