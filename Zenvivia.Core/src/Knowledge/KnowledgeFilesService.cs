/*
 * Uploads, downloads and deletes files through the files endpoints of the shared ApiClient. An
 * upload request is built by KnowledgeRequests.Upload, and its reply must parse as an
 * UploadedKnowledgeFile or ApiException.Malformed is thrown. Content comes back as raw bytes
 * through DataAsync rather than parsed JSON. File ids pass through KnowledgeRequests.Segment.
 */
namespace Zenvivia.Core.Knowledge;

/// /api/v1/files endpoints.
public sealed class KnowledgeFilesService(ApiClient api) : IKnowledgeFilesService
{
    public async Task<UploadedKnowledgeFile> UploadAsync(
        LocalFile file, CancellationToken cancellation = default)
    {
        var value = await api
            .SendAsync(KnowledgeRequests.Upload("/api/v1/files/", file), cancellation)
            .ConfigureAwait(false);
        return UploadedKnowledgeFile.FromJson(value) ?? throw ApiException.Malformed();
    }

    public async Task<byte[]> ContentAsync(string fileId, CancellationToken cancellation = default)
    {
        return await api
            .DataAsync(ApiRequest.Get(
                "/api/v1/files/" + KnowledgeRequests.Segment(fileId) + "/content", []), cancellation)
            .ConfigureAwait(false);
    }

    public async Task DeleteAsync(string fileId, CancellationToken cancellation = default)
    {
        await api
            .SendAsync(ApiRequest.Delete("/api/v1/files/" + KnowledgeRequests.Segment(fileId)), cancellation)
            .ConfigureAwait(false);
    }
}
