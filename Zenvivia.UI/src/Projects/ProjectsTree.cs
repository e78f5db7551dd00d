/*
 * Tracks which catalog entries are expanded and the chat list loaded for each. Toggle and
 * ExpandAsync mark an entry expanded and call LoadAsync. LoadAsync sets a loading flag, fetches
 * chats through Chats, and stores the outcome through Put, which notifies only when the stored
 * branch differs. Project references gather chats from the project and its linked workspaces
 * through ProjectHistory. ProjectHistory pages through each chat list up to a fixed limit and
 * merges the results.
 */
using System.Collections.Generic;
using Zenvivia.Core.Projects;
namespace Zenvivia.UI.Projects;
/// <summary>
/// Record equality lets Put skip unchanged branches, and this compares chat lists by content
/// because RowList has value equality.
/// </summary>
public sealed record TreeBranch
{
    public RowList<Conversation> Chats { get; init; } = RowList<Conversation>.Empty;
    public bool IsLoading { get; init; }
    public bool HasLoaded { get; init; }
    public string? Error { get; init; }
}
public sealed class ProjectsTree : ProjectsObservable
{
    public const int VisibleChats = 8;
    readonly ProjectsHub hub;
    /// <summary>
    /// Expansion is keyed by entry Id, while branches are keyed by reference Key.
    /// </summary>
    readonly HashSet<string> expanded
        = new(StringComparer.Ordinal);
    readonly Dictionary<string, TreeBranch> branches
        = new(StringComparer.Ordinal);

    internal ProjectsTree(
        ProjectsHub hub )
    {
        this.hub = hub;
        Root = hub;
    }

    public IReadOnlySet<string> Expanded
        => expanded;
    public bool IsExpanded(
        CatalogEntry entry )
        => expanded.Contains(entry.Id);

    public TreeBranch Branch(
        CatalogEntry entry )
        => Branch(entry.Reference);
    public TreeBranch Branch(
        CatalogReference reference )
        => branches.GetValueOrDefault(reference.Key)
        ?? new TreeBranch();

    public void Toggle(
        CatalogEntry entry )
    {
        // Collapsing keeps the loaded branch, so expanding again shows the cached chats while a
        // reload runs.
        if (expanded.Remove(entry.Id))
        {
            Changed();
            return;
        }

        expanded.Add(entry.Id);
        Changed();
        // The load is not awaited, so Toggle returns as soon as the expanded state is published.
        _ = LoadAsync(entry.Reference);
    }

    public async Task ExpandAsync(
        CatalogEntry entry )
    {
        expanded.Add(entry.Id);
        Changed();
        await LoadAsync(entry.Reference);
    }

    public async Task LoadAsync(
        CatalogReference reference )
    {
        var key = reference.Key;
        // A second call during a load returns at once without waiting for the first, so
        // ExpandAsync can complete before the chats arrive.
        if (branches.GetValueOrDefault(key)?.IsLoading == true)
            return;

        Put(key, (branches.GetValueOrDefault(key) ?? new()) with { IsLoading = true });

        var chats = await Chats(reference);
        // The branch is read again after the await because Store may have replaced it in the
        // meantime.
        var next = branches.GetValueOrDefault(key) ?? new TreeBranch();
        next = next with { IsLoading = false };

        // Null chats means the load failed. The error is set only if nothing ever loaded, so a
        // failed refresh keeps the earlier chats and shows no error. For a project reference, null
        // comes only when the project request fails and no linked workspace loaded.
        if (chats is not null)
            next = next with
            {
                Chats = RowList.Of(chats),
                HasLoaded = true,
                Error = null
            };
        else if (!next.HasLoaded)
            next = next with { Error = "Чаты не загрузились" };

        Put(key, next);
    }

    public async Task RefreshExpandedAsync(
        IReadOnlyList<CatalogEntry> catalog )
    {
        // Loads run one after another in catalog order, and only for expanded entries.
        foreach (var entry in catalog)
            if (expanded.Contains(entry.Id))
                await LoadAsync(entry.Reference);
    }

    /// <summary>
    /// Places chats obtained elsewhere straight into the branch, marking it loaded and clearing the
    /// error. IsLoading is left as it is.
    /// </summary>
    public void Store(
        IEnumerable<Conversation> chats,
        CatalogReference reference )
    {
        var branch = branches.GetValueOrDefault(reference.Key) ?? new TreeBranch();
        Put(reference.Key, branch with
        {
            Chats = RowList.Of(chats),
            HasLoaded = true,
            Error = null
        });
    }

    void Put(
        string key,
        TreeBranch branch )
    {
        if (branches.GetValueOrDefault(key) == branch)
            return;
        branches[key] = branch;
        Changed();
    }

    async Task<IReadOnlyList<Conversation>?> Chats(
        CatalogReference reference )
    {
        var services = hub.Services;
        var id = reference.Id;
        if (reference.IsProject)
        {
            var workspaces = hub.LinkedWorkspaces(id)
                .Select(summary => summary.Id)
                .ToList();
            return (await ProjectHistory.LoadAsync(id, workspaces, services))
                .Conversations;
        }

        // Any other reference is read as a workspace through Code.ChatsAsync. Each chat is tagged
        // with the reference id and then sorted.
        var attempt = await Attempt.Of(() => ProjectHistory.AllChatsAsync(
            page => services.Code.ChatsAsync(id, page)));

        return attempt.TryGet(out var loaded)
            ? Conversation.Sorted(loaded.Select(chat => new Conversation(chat, id)))
            : null;
    }
}
public sealed record ProjectHistory(
    IReadOnlyList<Conversation> Conversations,
    bool ProjectFailed,
    bool WorkspacesFailed )
{
    public const int ChatPageSize = 60;
    public const int ChatPageLimit = 5;
/// <summary>
/// Requests pages starting at 1 and stops at the first short page or after five pages, so at most
/// 300 chats. For example, pages of 60, 60 and 12 give 132. Exceptions thrown by page propagate.
/// </summary>
public static async Task<IReadOnlyList<ProjectChat>> AllChatsAsync(
    Func<int, Task<IReadOnlyList<ProjectChat>>> page)
{
var result = new List<ProjectChat>();
for (var number = 1; number <= ChatPageLimit; number++)
{
var loaded = await page(number);
result.AddRange(loaded);
if (loaded.Count < ChatPageSize)
break;
}
return result;
}
public static async Task<ProjectHistory> LoadAsync(
string projectId,
IReadOnlyList<string> linkedWorkspaces,
ProjectsServices services )
{
// Not awaited here, so the project request runs while workspaces are fetched one at a time. It is
// awaited after that loop.
var projectChats = Attempt.Of(() => AllChatsAsync(
    page => services.Projects.ChatsAsync(projectId, page)));
var workspaceChats = new List<(string Id, IReadOnlyList<ProjectChat> Chats)>();
var workspacesFailed = false;
foreach (var id in linkedWorkspaces)
{
var attempt = await Attempt.Of(() => AllChatsAsync(
    page => services.Code.ChatsAsync(id, page)));
// A failing workspace is left out and flagged, and the others are still merged.
if (attempt.TryGet(out var chats))
workspaceChats.Add((id, chats));
else
workspacesFailed = true;
}
var attempted = await projectChats;
if (attempted.TryGet(out var chatsAttempted))
return new ProjectHistory(
Conversation.Merge(chatsAttempted, workspaceChats),
false,
workspacesFailed);
// When the project request fails, Conversations is null if no workspace loaded. Otherwise it holds
// the workspace chats merged on their own.
return new ProjectHistory(
workspaceChats.Count is 0
? null!
: Conversation.Merge([], workspaceChats),
true,
workspacesFailed);
}
};
