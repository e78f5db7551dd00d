using System.Net.Http;
using System.Text.Json.Nodes;
using Zenvivia.Core;
using Zenvivia.Core.Local;
using InvalidIdentifierException = Zenvivia.Core.Chat.InvalidIdentifierException;

namespace Zenvivia.UI.App;

/// <summary>
/// Creates and deletes workspaces through the server, authenticated as this user. A
/// work folder is a workspace like any other, so it shows up in the list and its chats are
/// ordinary ones, just bound to something the local runner has added.
/// </summary>
public sealed class WorkspaceProvisioner(ApiClient api) : IWorkspaceProvisioning
{
    /// <summary>
    /// A create posts to this route, and a delete appends one id segment to it.
    /// </summary>
    private const string Workspaces = "/api/v1/neurocode/workspaces";

    public async Task<string> CreateWorkspaceAsync(string name, string runnerId,
        CancellationToken cancellation = default)
    {
        var body = new JsonObject { ["name"] = name, ["runner_id"] = runnerId };
        var answer = await api.SendAsync(
            ApiRequest.Json(HttpMethod.Post, Workspaces, body), cancellation).ConfigureAwait(false);
        // A reply with a missing or empty id is treated as a malformed server answer, not as a
        // created workspace.
        return Json.NonEmpty(Json.At(answer, "id")) ?? throw ApiException.Malformed();
    }

    public async Task DeleteWorkspaceAsync(string id, CancellationToken cancellation = default)
    {
        // Called straight off a folder record's workspace id: an empty one would address
        // the list route, which answers the very delete that follows, and a separator would
        // break out of one segment into another route entirely.
        if (id.Length == 0 || id.Contains('/') || id is "." or "..")
            throw new InvalidIdentifierException();
        // Safe to concatenate only because the checks above keep the id to a single path segment.
        await api.SendAsync(ApiRequest.Delete(Workspaces + "/" + id), cancellation).ConfigureAwait(false);
    }
}
