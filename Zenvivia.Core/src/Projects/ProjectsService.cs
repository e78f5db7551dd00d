/*
 * Four thin clients over the shared ApiClient cover projects with their chats, attached files and
 * access grants, file upload, download and delete, chat rename, delete and pin, and knowledge
 * collection listing. Each method builds an ApiRequest, sends it without a per-call timeout
 * override, and maps the JSON reply onto a model; several throw ApiException.Malformed when the
 * reply's shape or a required field does not fit. Ids placed in paths go through
 * ProjectsFailures.PathSegment. Calls that return nothing go through
 * ProjectsRequests.DiscardAsync.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Projects;

/// <summary>
/// Handles the /api/v1/projects routes, using Path to build per-project routes from an encoded id
/// plus a raw suffix.
/// </summary>
public sealed class ProjectsService : IProjectsApi
{
    public ProjectsService(ApiClient api)
    {
        _api = api;
    }

    private readonly ApiClient _api;

    /// <summary>
    /// For example, Path("p1", "/access") gives "/api/v1/projects/" + PathSegment("p1") +
    /// "/access". The suffix is not encoded, so suffixes that carry ids, as in DetachFileAsync and
    /// RevokeAsync, encode those ids themselves.
    /// </summary>
    private static string Path(string projectId, string suffix = "")
        => "/api/v1/projects/" + ProjectsFailures.PathSegment(projectId) + suffix;

    // MARK: Projects

    public async Task<IReadOnlyList<ProjectSummary>> ListAsync(CancellationToken cancellation = default)
    {
        // Only a non-array reply throws, and entries that ProjectSummary.FromJson maps to null are
        // skipped by OfType.
        JsonArray arr = await _api.SendAsync(ApiRequest.Get("/api/v1/projects"), cancellation).ConfigureAwait(false)
            as JsonArray ?? throw ApiException.Malformed();
        var list = new List<ProjectSummary>();
        list.AddRange(arr.Select(ProjectSummary.FromJson).OfType<ProjectSummary>());
        return list;
    }

    public async Task<ProjectDetail> DetailAsync(string projectId, CancellationToken cancellation = default)
    {
        return ProjectDetail.FromJson(
                   await _api.SendAsync(ApiRequest.Get(Path(projectId)), cancellation).ConfigureAwait(false))
               ?? throw ApiException.Malformed();
    }

    public async Task<Project> CreateAsync(string name, string description, string instructions,
        CancellationToken cancellation = default)
    {
        // All three strings are sent exactly as given, and the reply must map to a Project or
        // Malformed is thrown.
        var body = new JsonObject { ["name"] = name, ["description"] = description, ["instructions"] = instructions };
        return Project.FromJson(
                   await _api.SendAsync(ApiRequest.Json(HttpMethod.Post, "/api/v1/projects", body), cancellation)
                       .ConfigureAwait(false))
               ?? throw ApiException.Malformed();
    }

    public async Task<Project> UpdateAsync(string projectId, ProjectPatch patch, CancellationToken cancellation = default)
    {
        return Project.FromJson(
                   await _api.SendAsync(ApiRequest.Json(HttpMethod.Patch, Path(projectId), patch.ToJson()), cancellation)
                       .ConfigureAwait(false))
               ?? throw ApiException.Malformed();
    }

    public Task DeleteAsync(string projectId, CancellationToken cancellation = default)
        => ProjectsRequests.DiscardAsync(_api, ApiRequest.Delete(Path(projectId)), cancellation);

    // MARK: Project chats & files

    public async Task<IReadOnlyList<ProjectChat>> ChatsAsync(string projectId, int page,
        CancellationToken cancellation = default)
    {
        // This shares ProjectsRequests.Page and ChatList with the workspace chat listing in
        // NeurocodeService.
        var json = await _api.SendAsync(
                ApiRequest.Get(Path(projectId, "/chats"), ProjectsRequests.Page(page)), cancellation)
            .ConfigureAwait(false);
        return ProjectsRequests.ChatList(json);
    }

    public async Task<ProjectFile> AttachFileAsync(string projectId, string fileId,
        CancellationToken cancellation = default)
    {
        var body = new JsonObject { ["file_id"] = fileId };
        return ProjectFile.FromJson(
                   await _api.SendAsync(ApiRequest.Json(HttpMethod.Post, Path(projectId, "/files"), body),
                       cancellation).ConfigureAwait(false))
               ?? throw ApiException.Malformed();
    }

    public Task DetachFileAsync(string projectId, string fileId, CancellationToken cancellation = default)
        => ProjectsRequests.DiscardAsync(
            _api, ApiRequest.Delete(Path(projectId, "/files/" + ProjectsFailures.PathSegment(fileId))), cancellation);

    // MARK: Access sharing

    public async Task<IReadOnlyList<AccessGrant>> AccessAsync(string projectId,
        CancellationToken cancellation = default)
    {
        var json = await _api.SendAsync(ApiRequest.Get(Path(projectId, "/access")), cancellation)
            .ConfigureAwait(false);
        return AccessGrant.List(json);
    }

    public async Task<AccessCandidates> AccessCandidatesAsync(string projectId, CancellationToken cancellation = default)
    {
        // Only a JSON object reply is accepted. An array, a plain value or null throws Malformed
        // before AccessCandidates.FromJson sees it.
        return await _api.SendAsync(ApiRequest.Get(Path(projectId, "/access/candidates")), cancellation)
                   .ConfigureAwait(false) is JsonObject obj
            ? AccessCandidates.FromJson(obj)
            : throw ApiException.Malformed();
    }

    public async Task<IReadOnlyList<AccessGrant>> GrantAsync(string projectId, AccessChange change,
        CancellationToken cancellation = default)
    {
        // The result is the grant list that AccessGrant.List reads from the reply, not an echo of
        // the single change sent.
        var json = await _api.SendAsync(
                ApiRequest.Json(HttpMethod.Put, Path(projectId, "/access"), change.ToJson()), cancellation)
            .ConfigureAwait(false);
        return AccessGrant.List(json);
    }

    public async Task<IReadOnlyList<AccessGrant>> GrantBatchAsync(string projectId, IReadOnlyList<AccessChange> changes,
        CancellationToken cancellation = default)
    {
        // Changes keep their order in the changes array, and an empty list still sends a request
        // with an empty array.
        var array = new JsonArray();
        foreach (AccessChange change in changes)
        {
            array.Add(change.ToJson());
        }

        var body = new JsonObject { ["changes"] = array };
        var json = await _api.SendAsync(
                ApiRequest.Json(HttpMethod.Put, Path(projectId, "/access/batch"), body), cancellation)
            .ConfigureAwait(false);
        return AccessGrant.List(json);
    }

    public async Task<IReadOnlyList<AccessGrant>> RevokeAsync(string projectId, AccessSubjectType subjectType,
        string subjectId, CancellationToken cancellation = default)
    {
        // The subject type goes in through AccessLabels.RawValue without PathSegment, while
        // subjectId is encoded, giving the route /access/{type}/{id} under the project.
        var path = Path(
            projectId, "/access/" + AccessLabels.RawValue(subjectType) + "/" +
                       ProjectsFailures.PathSegment(subjectId));
        var json = await _api.SendAsync(ApiRequest.Delete(path), cancellation).ConfigureAwait(false);
        return AccessGrant.List(json);
    }
}

/// <summary>Project file attachments.</summary>
public sealed class ProjectFilesService : IProjectFilesApi
{
    public ProjectFilesService(ApiClient api)
    {
        _api = api;
    }

    private readonly ApiClient _api;

    public async Task<UploadedFile> UploadAsync(string fileName, string contentType, byte[] data,
        CancellationToken cancellation = default)
    {
        // The fourth MultipartForm argument is null here. Body and ContentType are both taken from
        // the same form, so the header matches the encoded body.
        var form = new Zenvivia.Core.Chat.MultipartForm(fileName, contentType, data, null);
        var request = new ApiRequest(HttpMethod.Post, "/api/v1/files/")
        {
            Body = form.Body,
            ContentType = form.ContentType,
        };
        return UploadedFile.FromJson(await _api.SendAsync(request, cancellation).ConfigureAwait(false))
               ?? throw ApiException.Malformed();
    }

    /// <summary>
    /// This uses DataAsync, so the reply comes back as raw bytes and is not parsed as JSON.
    /// </summary>
    public Task<byte[]> ContentAsync(string fileId, CancellationToken cancellation = default)
        => _api.DataAsync(
            ApiRequest.Get("/api/v1/files/" + ProjectsFailures.PathSegment(fileId) + "/content"), cancellation);

    public Task DeleteAsync(string fileId, CancellationToken cancellation = default)
        => ProjectsRequests.DiscardAsync(
            _api, ApiRequest.Delete("/api/v1/files/" + ProjectsFailures.PathSegment(fileId)), cancellation);
}

/// <summary>Project chats.</summary>
public sealed class ProjectChatsService : IProjectChatsApi
{
    public ProjectChatsService(ApiClient api)
    {
        _api = api;
    }

    private readonly ApiClient _api;

    public Task RenameAsync(string chatId, string title, CancellationToken cancellation = default)
    {
        // The title is nested under a chat object and posted to the chat's own route, and nothing
        // from the reply is kept.
        var body = new JsonObject { ["chat"] = new JsonObject { ["title"] = title } };
        return ProjectsRequests.DiscardAsync(
            _api, ApiRequest.Json(HttpMethod.Post, "/api/v1/chats/" + ProjectsFailures.PathSegment(chatId), body),
            cancellation);
    }

    public Task DeleteAsync(string chatId, CancellationToken cancellation = default)
        => ProjectsRequests.DiscardAsync(
            _api, ApiRequest.Delete("/api/v1/chats/" + ProjectsFailures.PathSegment(chatId)), cancellation);

    public async Task<bool> TogglePinAsync(string chatId, CancellationToken cancellation = default)
    {
        var json = await _api.SendAsync(
                ApiRequest.Json(HttpMethod.Post,
                    "/api/v1/chats/" + ProjectsFailures.PathSegment(chatId) + "/pin", null), cancellation)
            .ConfigureAwait(false);
        // The method returns the pinned value from the reply, and a reply for which Json.Bool
        // yields null throws Malformed.
        return Json.Bool(Json.At(json, "pinned")) ?? throw ApiException.Malformed();
    }
}

/// <summary>Knowledge base collection listing.</summary>
public sealed class KnowledgeService : IKnowledgeApi
{
    public KnowledgeService(ApiClient api)
    {
        _api = api;
    }

    private readonly ApiClient _api;

    public async Task<IReadOnlyList<KnowledgeCollection>> CollectionsAsync(
        CancellationToken cancellation = default)
    {
        // This follows the same array pattern as ListAsync: a non-array reply throws, and entries
        // that FromJson maps to null are skipped.
        JsonArray arr = await _api.SendAsync(ApiRequest.Get("/api/v1/rag/collections"), cancellation)
            .ConfigureAwait(false) as JsonArray ?? throw ApiException.Malformed();
        var list = new List<KnowledgeCollection>();
        list.AddRange(arr.Select(KnowledgeCollection.FromJson).OfType<KnowledgeCollection>());
        return list;
    }
}
