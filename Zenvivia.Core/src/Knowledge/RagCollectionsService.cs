/*
 * Wraps the collection endpoints of the API client in typed calls for collections, their
 * documents, search and access rights. Each method builds an ApiRequest, sends it through the
 * shared ApiClient and turns the JSON answer into a model. An answer of the wrong shape, or one
 * the model's FromJson rejects, becomes ApiException.Malformed. Collection paths come from Path,
 * so identifiers are always encoded before they go into the address.
 */
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Knowledge;

/// <summary>Запросы к коллекциям документов: сами коллекции, их документы, поиск и права доступа.</summary>
public sealed class RagCollectionsService : IRagCollectionsService
{
    /// <summary>
    /// The client is only held here, never disposed.
    /// </summary>
    private readonly ApiClient api;

    /// <summary>Наибольшее число изменений в одном пакетном запросе прав; более длинный список отправляется частями такого размера.</summary>
    internal const int GrantBatchLimit = 500;

    /// <summary>Создаёт службу поверх клиента API.</summary>
    public RagCollectionsService(ApiClient api) => this.api = api;

    /// <inheritdoc />
    public async Task<IReadOnlyList<RagCollection>> ListAsync(RagContour contour, CancellationToken cancellation = default)
    {
        // The contour's raw value is added to the path without segment encoding, unlike collection
        // identifiers.
        var json = await api.SendAsync(ApiRequest.Get("/api/v1/rag/collections/" + RagContours.RawValue(contour), []), cancellation)
                            .ConfigureAwait(false);
        // Elements that RagCollection.FromJson rejects with null are dropped by OfType, so the
        // list can be shorter than the array.
        return json is JsonArray array
            ? array.Select(RagCollection.FromJson).OfType<RagCollection>().ToList()
            : throw ApiException.Malformed();
    }

    /// <inheritdoc />
    public async Task<RagCollection> CreateAsync(string name, string description, string scope, string teamId, string parentId,
                                                 CancellationToken cancellation = default)
    {
        // All five fields are always sent, empty strings included, and the server decides what an
        // empty team or parent means.
        var body = new JsonObject
        {
            ["name"] = name, ["description"] = description, ["scope"] = scope, ["team_id"] = teamId, ["parent_id"] = parentId,
        };
        return Collection(await api.SendAsync(ApiRequest.Json(HttpMethod.Post, "/api/v1/rag/collections", body), cancellation).ConfigureAwait(false));
    }

    /// <inheritdoc />
    public async Task<RagCollection> UpdateAsync(string collectionId, string? name, string? description,
                                                 CancellationToken cancellation = default)
    {
        // Only non-null arguments reach the PATCH body, so null means "leave unchanged" while an
        // empty string is sent as a value; with both null the body is an empty object.
        var body = new JsonObject();
        if (name != null)
        {
            body["name"] = name;
        }

        if (description != null)
        {
            body["description"] = description;
        }

        return Collection(await api.SendAsync(ApiRequest.Json(HttpMethod.Patch, Path(collectionId), body), cancellation)
                                   .ConfigureAwait(false));
    }

    /// <inheritdoc />
    public async Task<RagCollection> MoveAsync(string collectionId, string newParentId, CancellationToken cancellation = default)
    {
        var body = new JsonObject { ["new_parent_id"] = newParentId };
        // Moving is a PATCH on a separate "/move" subpath, and the answer is the collection after
        // the move.
        return Collection(await api.SendAsync(ApiRequest.Json(HttpMethod.Patch, Path(collectionId) + "/move", body), cancellation)
                                   .ConfigureAwait(false));
    }

    /// <inheritdoc />
    public async Task DeleteAsync(string collectionId, CancellationToken cancellation = default) =>
        await api.SendAsync(ApiRequest.Delete(Path(collectionId)), cancellation).ConfigureAwait(false);

    /// <inheritdoc />
    public async Task<IReadOnlyList<RagDocument>> DocumentsAsync(string collectionId, CancellationToken cancellation = default)
    {
        var json = await api.SendAsync(ApiRequest.Get(Path(collectionId) + "/documents", []), cancellation).ConfigureAwait(false);
        // The known collectionId is passed to each document, and documents that come back null are
        // dropped.
        return json is JsonArray array
            ? array.Select(item => RagDocument.FromJson(item, collectionId)).OfType<RagDocument>().ToList()
            : throw ApiException.Malformed();
    }

    /// <inheritdoc />
    public async Task<RagUploadReceipt> UploadDocumentAsync(string collectionId, LocalFile file, CancellationToken cancellation = default)
    {
        // The upload goes as a multipart form with the ten-minute UploadTimeout from
        // KnowledgeRequests.
        var json = await api.SendAsync(KnowledgeRequests.Upload(Path(collectionId) + "/documents", file), cancellation).ConfigureAwait(false);
        return RagUploadReceipt.FromJson(json) ?? throw ApiException.Malformed();
    }

    /// <inheritdoc />
    public async Task DeleteDocumentAsync(string collectionId, string documentId, CancellationToken cancellation = default) =>
        await api.SendAsync(ApiRequest.Delete(Path(collectionId) + "/documents/" + KnowledgeRequests.Segment(documentId)), cancellation).ConfigureAwait(false);

    /// <inheritdoc />
    public async Task<IReadOnlyList<RagSearchHit>> SearchAsync(string query, IReadOnlyList<string> collectionIds, int limit,
                                                               CancellationToken cancellation = default)
    {
        // The result limit is sent under the key "k", and the cast to JsonNode? lets the strings
        // go into the JsonArray constructor.
        var body = new JsonObject { ["query"] = query, ["collection_ids"] = new JsonArray(collectionIds.Select(id => (JsonNode?)id).ToArray()), ["k"] = limit };
        var json = await api.SendAsync(ApiRequest.Json(HttpMethod.Post, "/api/v1/rag/search", body), cancellation).ConfigureAwait(false);
        // Unlike the other lists, each element is mapped by RagSearchHit.FromJson with no OfType
        // filter.
        return json is JsonArray array ? array.Select(RagSearchHit.FromJson).ToList() : throw ApiException.Malformed();
    }

    /// <inheritdoc />
    public async Task<RagFolderAccess> AccessAsync(string collectionId, CancellationToken cancellation = default)
    {
        var json = await api.SendAsync(ApiRequest.Get(Path(collectionId) + "/access", []), cancellation).ConfigureAwait(false);
        return Access(json, collectionId);
    }

    /// <inheritdoc />
    public async Task<RagAccessCandidates> AccessCandidatesAsync(string collectionId, CancellationToken cancellation = default)
    {
        var json = await api.SendAsync(ApiRequest.Get(Path(collectionId) + "/access/candidates", []), cancellation).ConfigureAwait(false);
        // Only the top-level shape is checked here, and the parsing is left to
        // RagAccessCandidates.FromJson.
        return json is JsonObject ? RagAccessCandidates.FromJson(json) : throw ApiException.Malformed();
    }

    /// <summary>
    /// Одно изменение отправляется отдельным запросом; несколько — пакетами не длиннее <see cref="GrantBatchLimit" /> подряд,
    /// и итогом служит ответ на последний пакет. Без изменений права просто перечитываются.
    /// </summary>
    public async Task<RagFolderAccess> GrantAsync(string collectionId, IReadOnlyList<RagGrantChange> changes, CancellationToken cancellation = default)
    {
        var target = Path(collectionId) + "/access";
        // A single change goes as a bare object to "/access", not wrapped in a "changes" array.
        if (changes.Count == 1)
        {
            var single = await api.SendAsync(ApiRequest.Json(HttpMethod.Put, target, changes[0].ToJson()), cancellation).ConfigureAwait(false);
            return Access(single, collectionId);
        }

        // This stays null only when the list is empty, because one change has already returned
        // above.
        RagFolderAccess? result = null;
        // For example, 1200 changes start batches at 0, 500 and 1000, sending 500, 500 and 200
        // changes.
        for (var start = 0; start < changes.Count; start += GrantBatchLimit)
        {
            // Skip and Take walk the list from its start for every batch.
            var part = changes.Skip(start).Take(GrantBatchLimit).Select(change => (JsonNode?)change.ToJson());
            var body = new JsonObject { ["changes"] = new JsonArray(part.ToArray()) };
            var json = await api.SendAsync(ApiRequest.Json(HttpMethod.Put, target + "/batch", body), cancellation).ConfigureAwait(false);
            // Each answer replaces the one before, so the last batch's rights are returned; if a
            // later batch throws, the earlier ones have already been sent.
            result = Access(json, collectionId);
        }

        // With an empty list, the current rights are fetched by a GET instead of sending an empty
        // batch.
        return result ?? await AccessAsync(collectionId, cancellation).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<RagFolderAccess> RevokeAsync(string collectionId, RagSubjectType subjectType, string subjectId, CancellationToken cancellation = default)
    {
        // The subject type's raw value goes into the path unencoded, while the subject identifier
        // is segment encoded.
        var target = Path(collectionId) + "/access/" + RagAccessTexts.RawValue(subjectType) + "/" + KnowledgeRequests.Segment(subjectId);
        return Access(await api.SendAsync(ApiRequest.Delete(target), cancellation).ConfigureAwait(false), collectionId);
    }

    /// <summary>
    /// All per-collection paths start here, so the identifier is always encoded.
    /// </summary>
    private static string Path(string collectionId) => "/api/v1/rag/collections/" + KnowledgeRequests.Segment(collectionId);

    /// <summary>
    /// A null from RagCollection.FromJson becomes a Malformed error, so callers never see a null
    /// collection.
    /// </summary>
    private static RagCollection Collection(JsonNode json) => RagCollection.FromJson(json) ?? throw ApiException.Malformed();

    /// <summary>
    /// The collectionId is passed on to RagFolderAccess.FromJson, and a null result becomes a
    /// Malformed error.
    /// </summary>
    private static RagFolderAccess Access(JsonNode json, string collectionId) =>
        RagFolderAccess.FromJson(json, collectionId) ?? throw ApiException.Malformed();
}
