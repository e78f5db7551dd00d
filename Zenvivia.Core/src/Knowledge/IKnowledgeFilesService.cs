/*
 * A local file is uploaded and comes back as a record, and later calls reach that file only by its
 * string id.
 */
namespace Zenvivia.Core.Knowledge;

/// <summary>Файлы: загрузка, содержимое, удаление.</summary>
public interface IKnowledgeFilesService
{
    Task<UploadedKnowledgeFile> UploadAsync(LocalFile file, CancellationToken cancellation = default);
    Task<byte[]> ContentAsync(string fileId, CancellationToken cancellation = default);
    Task DeleteAsync(string fileId, CancellationToken cancellation = default);
}
