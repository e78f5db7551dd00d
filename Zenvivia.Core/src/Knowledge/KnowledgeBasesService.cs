/*
 * Calls the knowledge-base endpoints through the shared ApiClient and turns each JSON reply into a
 * domain object. Base ids go through KnowledgeRequests.Segment before being joined into a path.
 * Listing, creating, details, adding and removing files all parse the reply and throw
 * ApiException.Malformed when it has the wrong shape. Delete ignores the reply. Adding a file runs
 * with KnowledgeRequests.UploadTimeout instead of the request's normal timeout.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Knowledge;

/// /api/v1/knowledge endpoints.
public sealed class KnowledgeBasesService(ApiClient api) : IKnowledgeBasesService
{
    public async Task<IReadOnlyList<KnowledgeBase>> ListAsync(CancellationToken cancellation = default)
    {
        var value = await api
            .SendAsync(ApiRequest.Get("/api/v1/knowledge/", []), cancellation)
            .ConfigureAwait(false);
        // The list endpoint must answer with a JSON array; any other shape, null included, is
        // treated as malformed.
        if (value is not JsonArray items)
        {
            throw ApiException.Malformed();
        }
        // Entries that KnowledgeBase.FromJson returns null for are dropped by OfType, so one bad
        // entry does not fail the whole list.
        return [.. items.Select(KnowledgeBase.FromJson).OfType<KnowledgeBase>()];
    }

    public async Task<KnowledgeBase> CreateAsync(
        string name, string description, CancellationToken cancellation = default)
    {
        var body = new JsonObject { ["name"] = name, ["description"] = description };
        var value = await api
            .SendAsync(ApiRequest.Json(HttpMethod.Post, "/api/v1/knowledge/create", body), cancellation)
            .ConfigureAwait(false);
        return KnowledgeBase.FromJson(value) ?? throw ApiException.Malformed();
    }

    public async Task<KnowledgeBaseDetails> DetailsAsync(
        string baseId, CancellationToken cancellation = default)
    {
        var value = await api
            .SendAsync(ApiRequest.Get("/api/v1/knowledge/" + KnowledgeRequests.Segment(baseId), []), cancellation)
            .ConfigureAwait(false);
        return Details(value);
    }

    public async Task DeleteAsync(string baseId, CancellationToken cancellation = default)
    {
        await api
            .SendAsync(ApiRequest.Delete(
                "/api/v1/knowledge/" + KnowledgeRequests.Segment(baseId) + "/delete"), cancellation)
            .ConfigureAwait(false);
    }

    public async Task<KnowledgeBaseDetails> AddFileAsync(
        string baseId, string fileId, CancellationToken cancellation = default)
    {
        // The with expression replaces only Timeout and keeps the method, path and body built by
        // ApiRequest.Json.
        var request = ApiRequest.Json(
            HttpMethod.Post,
            "/api/v1/knowledge/" + KnowledgeRequests.Segment(baseId) + "/file/add",
            new JsonObject { ["file_id"] = fileId }) with
        {
            Timeout = KnowledgeRequests.UploadTimeout,
        };
        var value = await api.SendAsync(request, cancellation).ConfigureAwait(false);
        return Details(value);
    }

    public async Task<KnowledgeBaseDetails> RemoveFileAsync(
        string baseId, string fileId, CancellationToken cancellation = default)
    {
        var request = ApiRequest.Json(
            HttpMethod.Post,
            "/api/v1/knowledge/" + KnowledgeRequests.Segment(baseId) + "/file/remove",
            new JsonObject { ["file_id"] = fileId });
        var value = await api.SendAsync(request, cancellation).ConfigureAwait(false);
        return Details(value);
    }

    /// <summary>
    /// Details, add and remove all expect the full base details back, and a null parse becomes a
    /// malformed-response error.
    /// </summary>
    private static KnowledgeBaseDetails Details(JsonNode? json) =>
        KnowledgeBaseDetails.FromJson(json) ?? throw ApiException.Malformed();
}
