namespace Zenvivia.Core.Projects;

/// <summary>Project file uploads and their content.</summary>
public interface IProjectFilesApi
{
    Task<UploadedFile> UploadAsync(string fileName, string contentType, byte[] data, CancellationToken cancellation = default);

    Task<byte[]> ContentAsync(string fileId, CancellationToken cancellation = default);

    Task DeleteAsync(string fileId, CancellationToken cancellation = default);
}
