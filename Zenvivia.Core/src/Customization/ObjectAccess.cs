/*
 * Parses access-control JSON for one resource object and sends candidate, grant, batch grant and
 * revoke requests to the access API. Every request path comes from Path, which joins the
 * resource's raw enum name with the id passed through ServicePaths.Segment. All calls except
 * CandidatesAsync parse the response through View, so a body that is not a JSON object raises a
 * malformed-response error instead of returning null.
 */
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

public sealed record ObjectAccess
{
    private readonly IReadOnlyList<AccessGrant> grants = Values.Empty<AccessGrant>();

    public string Name { get; init; } = "";
    public AccessOwner? Owner { get; init; }
    public IReadOnlyList<AccessGrant> Grants { get => grants; init => grants = Values.List(value); }
    public bool CanManage { get; init; } = true;

    public static ObjectAccess? FromJson(JsonNode? json)
    {
        // A non-object body returns null, which View converts into an exception.
        if (!json.IsObject()) return null;
        var owner = json.At("owner");
        var ownerId = owner.At("id").Identifier();
        // Owner is set only when owner.id yields an identifier, and a missing or blank owner name
        // falls back to that id. Grant entries that AccessGrant.FromJson rejects are dropped.
        // CanManage is true only when can_manage is literally true, so a missing key gives false
        // even though the property defaults to true.
        return new() { Name = json.At("name").Str() ?? "", Owner = ownerId is null ? null : new AccessOwner(ownerId, owner.At("name").NonBlank() ?? ownerId), Grants = [.. json.At("grants").Arr().Select(AccessGrant.FromJson).OfType<AccessGrant>()], CanManage = json.At("can_manage").Bool() == true };
    }
}

public sealed record AccessCandidate(string Id, string Name)
{
    private readonly IReadOnlyList<string>? teamIds;

    public string? Email { get; init; } = null;
    public IReadOnlyList<string>? TeamIds { get => teamIds; init => teamIds = value is null ? null : Values.List(value); }
    /// <summary>
    /// Entries without a usable id return null and are filtered out by the OfType calls in
    /// AccessCandidates. TeamIds stays null when team_ids is absent or not an array, which keeps
    /// "unknown" apart from an empty list.
    /// </summary>
    public static AccessCandidate? FromJson(JsonNode? json) => json.At("id").Identifier() is { } id ? new(id, json.At("name").Str() ?? "") { Email = json.At("email").NonBlank(), TeamIds = json.At("team_ids") is JsonArray ids ? ids.Identifiers() : null } : null;
}

public sealed record AccessCandidates
{
    private readonly IReadOnlyList<AccessCandidate> users = Values.Empty<AccessCandidate>();
    private readonly IReadOnlyList<AccessCandidate> teams = Values.Empty<AccessCandidate>();

    public IReadOnlyList<AccessCandidate> Users { get => users; init => users = Values.List(value); }
    public IReadOnlyList<AccessCandidate> Teams { get => teams; init => teams = Values.List(value); }
    /// <summary>
    /// Teams are read from the "companies" key, not from a "teams" key.
    /// </summary>
    public static AccessCandidates FromJson(JsonNode? json) => new() { Users = [.. json.At("users").Arr().Select(AccessCandidate.FromJson).OfType<AccessCandidate>()], Teams = [.. json.At("companies").Arr().Select(AccessCandidate.FromJson).OfType<AccessCandidate>()] };
}

public sealed record AccessChange(AccessSubjectKind SubjectKind, string SubjectId, AccessLevel Level)
{
    /// <summary>
    /// Builds the request body shared by single and batch grants, with enum values written in their
    /// raw wire form.
    /// </summary>
    public JsonObject Json => new() { ["subject_type"] = RawEnum.Raw(SubjectKind), ["subject_id"] = SubjectId, ["level"] = RawEnum.Raw(Level) };
}

public sealed class ObjectAccessService(ApiClient api) : IObjectAccessService
{
    public const int BatchLimit = 500;
    private readonly ApiClient api = api;
    private static string Path(AccessResource resource, string id) => "/api/v1/access/objects/" + RawEnum.Raw(resource) + "/" + ServicePaths.Segment(id);
    private static ObjectAccess View(JsonNode json) => ObjectAccess.FromJson(json) ?? throw ApiException.Malformed();
    public async Task<ObjectAccess> AccessAsync(AccessResource resource, string id, CancellationToken cancellation = default) => View(await api.SendAsync(ApiRequest.Get(Path(resource, id)), cancellation).ConfigureAwait(false));
    public async Task<AccessCandidates> CandidatesAsync(AccessResource resource, string id, CancellationToken cancellation = default) { var json = await api.SendAsync(ApiRequest.Get(Path(resource, id) + "/candidates"), cancellation).ConfigureAwait(false); return AccessCandidates.FromJson(json); }
    public async Task<ObjectAccess> GrantAsync(AccessChange change, AccessResource resource, string id, CancellationToken cancellation = default) => View(await api.SendAsync(ApiRequest.Json(HttpMethod.Put, Path(resource, id), change.Json), cancellation).ConfigureAwait(false));
    /// <summary>
    /// Wraps each change's Json in a {"changes": [...]} body and sends it as a PUT to the object's
    /// /batch path.
    /// </summary>
    public async Task<ObjectAccess> GrantBatchAsync(IReadOnlyList<AccessChange> changes, AccessResource resource, string id, CancellationToken cancellation = default) { var json = new JsonObject { ["changes"] = new JsonArray([.. changes.Select(static change => change.Json)]) }; return View(await api.SendAsync(ApiRequest.Json(HttpMethod.Put, Path(resource, id) + "/batch", json), cancellation).ConfigureAwait(false)); }
    /// <summary>
    /// The DELETE path adds the subject's raw kind and segmented id to the object path, giving
    /// .../{resource}/{id}/{kind}/{subjectId}.
    /// </summary>
    public async Task<ObjectAccess> RevokeAsync(AccessSubjectKind kind, string subjectId, AccessResource resource, string id, CancellationToken cancellation = default) => View(await api.SendAsync(ApiRequest.Delete($"{Path(resource, id)}/{RawEnum.Raw(kind)}/{ServicePaths.Segment(subjectId)}"), cancellation).ConfigureAwait(false));
}
