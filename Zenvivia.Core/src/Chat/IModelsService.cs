/*
 * Lists the chat models the account can select.
 */
namespace Zenvivia.Core.Chat;

/// Account chat models.
public interface IModelsService
{
    Task<IReadOnlyList<ChatModelOption>> ListAsync(CancellationToken cancellation = default);
}
