/*
 * Turns project, workspace, chat and knowledge-collection data into display lists. Catalog entries
 * combine projects with workspaces that don't belong to a listed project, newest first.
 * Conversations merge per-workspace chat lists with project chats, keeping one entry per chat id.
 * Knowledge options label each collection with its ancestor path and sort by that label using
 * Russian culture ordering.
 */
using System.Globalization;

namespace Zenvivia.Core.Projects;

public sealed record CatalogEntry(CatalogReference Reference, string Name)
{
    public string Id => Reference.Key;
    public bool IsProject => Reference.IsProject;
    public string Description { get; init; } = "";
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UnixEpoch;
    public int? ChatCount { get; init; }
    public ProjectAccessLevel AccessLevel { get; init; }
    public ProjectOwner? Owner { get; init; }
    public bool IsBusy { get; init; }

    /// <summary>
    /// Only project entries get a sharing label; workspace entries return null.
    /// </summary>
    public string? SharingLabel => IsProject
        ? ProjectAccess.SharingLabel(AccessLevel, Owner!) : null;

    public static IReadOnlyList<CatalogEntry> Build(
        IReadOnlyList<ProjectSummary> projects,
        IReadOnlyList<WorkspaceSummary> workspaces)
    {
        var parents = projects.Select(summary => summary.Id).ToHashSet(StringComparer.Ordinal);
        var projectEntries = projects.Select(summary => new CatalogEntry(
            CatalogReference.Project(summary.Id),
            summary.Project.Name)
        {
            Description = summary.Project.Description,
            UpdatedAt = summary.Project.UpdatedAt,
            ChatCount = summary.ChatCount,
            AccessLevel = summary.AccessLevel,
            Owner = summary.Owner
        });
        // A workspace is kept only when it has no ProjectId or its project is absent from the
        // list. A workspace inside a listed project is therefore represented by that project's
        // entry.
        var workspaceEntries = workspaces
            .Where(summary => summary.Workspace.ProjectId is not { } parent || !parents.Contains(parent))
            .Select(summary => new CatalogEntry(
                CatalogReference.Workspace(summary.Id),
                summary.Workspace.Name)
            {
                Description = summary.Workspace.Description,
                UpdatedAt = summary.Workspace.UpdatedAt,
                IsBusy = summary.IsBusy
            });
        // When UpdatedAt values tie, ordinal Id order decides, so the result is deterministic.
        return projectEntries.Concat(workspaceEntries)
            .OrderByDescending(entry => entry.UpdatedAt)
            .ThenBy(entry => entry.Id, StringComparer.Ordinal)
            .ToList();
    }

    public bool Matches(string query)
    {
        string needle = ProjectsText.Folded(query.Trim());
        // An empty or all-whitespace query matches every entry. Otherwise the folded query must
        // appear in the folded name and description, which are joined by a space so that one query
        // can span both.
        return needle.Length == 0 || ProjectsText.Folded(Name + " " + Description)
            .Contains(needle, StringComparison.Ordinal);
    }
}

public sealed record Conversation(ProjectChat Chat, string? WorkspaceId = null)
{
    public string Id => Chat.Id;

    public static IReadOnlyList<Conversation> Merge(
        IReadOnlyList<ProjectChat> projectChats,
        IReadOnlyList<(string WorkspaceId, IReadOnlyList<ProjectChat> Chats)> workspaceChats)
    {
        var byId = new Dictionary<string, Conversation>(StringComparer.Ordinal);
        var order = new List<string>();
        // The first time an id is seen fixes its position in order. Later stores replace the
        // conversation but keep that position.
        void Store(Conversation conversation)
        {
            if (!byId.ContainsKey(conversation.Id)) order.Add(conversation.Id);
            byId[conversation.Id] = conversation;
        }
        foreach (var (workspaceId, chats) in workspaceChats)
        {
            foreach (var chat in chats)
                Store(new Conversation(chat, chat.WorkspaceId ?? workspaceId));
        }
        // Project chats are stored after workspace chats, so they replace them. A project chat
        // without a WorkspaceId inherits the workspace id already recorded for the same chat id.
        foreach (var chat in projectChats)
        {
            Store(new Conversation(chat, chat.WorkspaceId ?? byId.GetValueOrDefault(chat.Id)?.WorkspaceId));
        }
        return Sorted(order.Select(id => byId[id]));
    }

    public static IReadOnlyList<Conversation> Sorted(IEnumerable<Conversation> conversations) =>
        conversations.OrderByDescending(item => item.Chat.IsPinned)
            .ThenByDescending(item => item.Chat.UpdatedAt)
            .ThenBy(item => item.Id, StringComparer.Ordinal)
            .ToList();
}

public sealed record KnowledgeOption(string Id, string Label, bool IsFolder)
{
    public static IReadOnlyList<KnowledgeOption> Build(IReadOnlyList<KnowledgeCollection> collections)
    {
        var byId = new Dictionary<string, KnowledgeCollection>(StringComparer.Ordinal);
        // When ids are duplicated, the first collection is used for parent lookups, but each
        // duplicate still produces its own option.
        foreach (var collection in collections) byId.TryAdd(collection.Id, collection);
        string Path(KnowledgeCollection collection)
        {
            var names = new List<string>();
            // Walks ParentId links upward, inserting each name at the front. A collection C under
            // A under root R gets the label "R / A / C". The walk stops at 32 names, which also
            // ends parent cycles, or when a parent id isn't in the list.
            for (KnowledgeCollection? current = collection; current is not null && names.Count < 32;
                 current = current.ParentId is { } parentId
                     ? byId.GetValueOrDefault(parentId) : null)
                names.Insert(0, current.Name);
            return string.Join(" / ", names);
        }
        var order = StringComparer.Create(CultureInfo.GetCultureInfo("ru-RU"), ignoreCase: false);
        return collections.Select(collection => new KnowledgeOption(
            collection.Id,
            Path(collection),
            collection.IsFolder))
            .OrderBy(option => option.Label, order)
            .ToList();
    }
}
