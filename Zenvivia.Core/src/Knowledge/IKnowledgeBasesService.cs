/*
 * Asynchronous operations on knowledge bases, each addressed by a string id. Files are attached
 * and detached by file id, not by content.
 */
namespace Zenvivia.Core.Knowledge;

/// <summary>Базы знаний: список, создание, сведения, удаление, добавление и удаление файлов.</summary>
public interface IKnowledgeBasesService
{
    Task<IReadOnlyList<KnowledgeBase>> ListAsync(CancellationToken cancellation = default);
    Task<KnowledgeBase> CreateAsync(string name, string description, CancellationToken cancellation = default);
    Task<KnowledgeBaseDetails> DetailsAsync(string baseId, CancellationToken cancellation = default);
    Task DeleteAsync(string baseId, CancellationToken cancellation = default);
    /// <summary>
    /// Adding or removing a file answers with the base's details after the change, so no separate
    /// DetailsAsync call is needed to see the new file list.
    /// </summary>
    Task<KnowledgeBaseDetails> AddFileAsync(string baseId, string fileId, CancellationToken cancellation = default);
    Task<KnowledgeBaseDetails> RemoveFileAsync(string baseId, string fileId, CancellationToken cancellation = default);
}
