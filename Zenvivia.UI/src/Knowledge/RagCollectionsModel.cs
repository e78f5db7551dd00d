using System.Collections.ObjectModel;
using Zenvivia.Core;
using Zenvivia.Core.Knowledge;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Knowledge;

public sealed class RagCollectionsModel : Observable
{
    /// <summary>How long a folder description may be.</summary>
    public const int DescriptionLimit = 500;

    /// <summary>How many hits one search asks the server for.</summary>
    internal const int SearchLimit = 50;

    /// <summary>
    /// Concurrent document fetches: enough that thirty folders drain in seconds, few enough
    /// that one save does not fire a hundred requests at once.
    /// </summary>
    internal const int DocumentRequests = 6;

    /// <summary>
    /// The quiet period after the last keystroke before the server is asked.
    /// </summary>
    internal static readonly TimeSpan SearchDelay = TimeSpan.FromMilliseconds(350);

    /// <summary>How far a child sits inside its parent: the chevron's width plus the gap under it.</summary>
    internal const double Indent = 22;

    /// <summary>The chevron (or its placeholder) at the left of every row.</summary>
    internal const double ChevronWidth = 20;

    readonly KnowledgeServices services;
    readonly KnowledgeNoticeCenter notices;
    readonly KnowledgeLifetime lifetime;
    readonly Func<TimeSpan, CancellationToken, Task> sleep;
    readonly Func<IKnowledgeFilePanels?> panels;

    // Everything below is tree state, and write-once after construction: the rows, the command
    // and the surfaces only ever use the object the model was born with.
    readonly Dictionary<string, IReadOnlyList<RagDocument>> documents = new(StringComparer.Ordinal);
    readonly HashSet<string> loadingDocuments = new(StringComparer.Ordinal);
    /// <summary>
    /// Files still uploading per folder; an entry is removed when its count reaches zero.
    /// </summary>
    readonly Dictionary<string, int> uploadsInFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// Folded folder ids; everything not in this set is shown open.
    /// </summary>
    readonly HashSet<string> collapsed = new(StringComparer.Ordinal);
    readonly RowList<TreeRow> rows = new();

    LoadPhase phase = LoadPhase.Idle;
    RagContour contour;
    IReadOnlyList<RagCollection> collections = [];
    IReadOnlyList<RagTreeNode> roots = [];
    string query = "";
    RagSearchMatches? searchMatches;
    bool isSearching;
    CollectionsSheet? sheet;
    string? sheetError;
    bool isSaving;
    string? renamingId;
    string renameDraft = "";
    bool isRenaming;
    FolderAccessModel? access;
    bool hasOrganization;
    bool canCreateShared;
    bool canCreatePersonal = true;
    string organizationName = "";
    IReadOnlyList<SegmentedTabs.Tab> contourTabs = [];

    int session;
    int loadRequest;
    CancellationTokenSource? searchCancel;

    internal RagCollectionsModel(
        KnowledgeServices services,
        KnowledgeNoticeCenter notices,
        KnowledgeLifetime lifetime,
        Func<TimeSpan, CancellationToken, Task> sleep,
        Func<IKnowledgeFilePanels?> panels)
    {
        this.services = services;
        this.notices = notices;
        this.lifetime = lifetime;
        this.sleep = sleep;
        this.panels = panels;
        RetryCommand = new Command(() => _ = LoadAsync());
    }

    /// <summary>Which list is shown.</summary>
    public RagContour Contour => contour;

    public LoadPhase Phase => phase;

    public IReadOnlyList<RagCollection> Collections => collections;

    public IReadOnlyList<RagTreeNode> Roots => roots;

    public IReadOnlyDictionary<string, IReadOnlyList<RagDocument>> Documents => documents;

    public IReadOnlySet<string> LoadingDocuments => loadingDocuments;

    public IReadOnlyDictionary<string, int> UploadsInFlight => uploadsInFlight;

    public IReadOnlySet<string> Collapsed => collapsed;

    public string Query
    {
        get => query;
        set
        {
            // A null value is stored as an empty query.
            var next = value ?? "";
            if (query == next) return;
            query = next;
            // The search is rescheduled before Changed, so the old matches are cleared and
            // IsSearching is set by the time the rows rebuild.
            ScheduleSearch();
            Changed();
        }
    }

    /// <summary>The server's matches, or <c>null</c> when matching locally is what the view should do.</summary>
    public RagSearchMatches? SearchMatches => searchMatches;

    public bool IsSearching => isSearching;

    /// <summary>The folder the dialog acts on; closing the dialog is setting this to <c>null</c>.</summary>
    public CollectionsSheet? Sheet
    {
        get => sheet;
        set
        {
            sheet = value;
            // Any change of sheet clears the previous error.
            sheetError = null;
            // Any sheet other than the access screen drops the access model.
            if (value is not CollectionsSheet.Access) access = null;
            Changed();
        }
    }

    public string? SheetError => sheetError;

    public bool IsSaving => isSaving;

    public string? RenamingId => renamingId;

    public string RenameDraft
    {
        get => renameDraft;
        set
        {
            var next = value ?? "";
            if (renameDraft == next) return;
            renameDraft = next;
            Changed();
        }
    }

    public bool IsRenaming => isRenaming;

    public FolderAccessModel? Access => access;

    public bool HasOrganization => hasOrganization;

    public string OrganizationName => organizationName;

    /// <summary>The selector's items — the organization tab only for a member.</summary>
    public IReadOnlyList<SegmentedTabs.Tab> ContourTabs => contourTabs;

    public IReadOnlyList<RagContour> AvailableContours =>
        hasOrganization ? RagContours.All : [RagContour.Personal];

    /// <summary>
    /// A blank organization name falls back to the generic title.
    /// </summary>
    public string ContourTitle => contour == RagContour.Personal
        ? "Личная база знаний"
        : organizationName.Trim().Length > 0 ? $"База знаний {organizationName.Trim()}" : "База знаний организации";

    public bool CanCreateRoot => contour == RagContour.Personal ? canCreatePersonal : canCreateShared;

    public bool IsQueryActive => query.Trim().Length > 0;

    /// <summary>The forest as the tree shows it — narrowed by an active query, whole otherwise.</summary>
    public IReadOnlyList<RagTreeNode> VisibleRoots =>
        RagTree.Filter(roots, query, documents, searchMatches);

    /// <summary>
    /// Folders are open by default; only folded ids are recorded.
    /// </summary>
    public bool IsExpanded(string id) => !collapsed.Contains(id);

    public bool CanExpand(RagTreeNode node)
    {
        // A leaf whose documents are not cached yet is expandable, so its row can be opened before
        // the fetch ends; once an empty list arrives it no longer is.
        if (node.Children.Count > 0) return true;
        return node.Collection.Kind == RagCollectionKind.Leaf
               && (!documents.TryGetValue(node.Id, out var loaded) || loaded.Count > 0);
    }

    public IReadOnlyList<RagDocument> OrderedDocuments(string id, bool inTranscripts)
    {
        var loaded = documents.GetValueOrDefault(id) ?? [];
        // Inside a transcripts folder, or anywhere under one, documents are listed in the reverse
        // of the cached order.
        if (!inTranscripts) return loaded;
        var reversed = new List<RagDocument>();
        // The cast makes the call bind to Enumerable.Reverse, which yields a reversed copy and
        // leaves the cached list in the dictionary unchanged.
        reversed.AddRange(((IEnumerable<RagDocument>)loaded).Reverse());
        return reversed;
    }

    /// <summary>
    /// A folder with no cached list and no fetch under way counts as failed; this also covers a
    /// folder whose documents were never requested.
    /// </summary>
    public bool DocumentsFailed(string id) =>
        !documents.ContainsKey(id) && !loadingDocuments.Contains(id);

    public RagFilesSummary Summary(RagTreeNode node) =>
        RagTree.Summary(node, documents, loadingDocuments);

    public bool IsUploading(string id) => uploadsInFlight.GetValueOrDefault(id) > 0;

    /// <summary>Every folder a collection may move into, depth-first.</summary>
    public IReadOnlyList<RagFlatNode> MoveTargets(RagCollection collection) =>
        RagTree.MoveTargets(roots, collection.Id);

    public bool IsWaiting => phase.IsWaiting;

    public bool IsFailed => phase.IsFailed;

    public string? FailureText => phase.Message;

    public ObservableCollection<TreeRow> Rows => rows.Items;

    public bool ShowsTree => phase.IsLoaded && hasVisibleRoots;

    public bool ShowsEmpty => phase.IsLoaded && !hasVisibleRoots && !IsQueryActive;

    public bool ShowsNothingFound => phase.IsLoaded && !hasVisibleRoots && IsQueryActive;

    public string NothingFoundTitle =>
        isSearching ? "Ищем в документах…" : "Ничего не найдено";

    #region View state

    /// <summary>The selector's selection: setting it switches the visible list.</summary>
    public RagContour ContourTab
    {
        get => contour;
        set => _ = SelectAsync(value);
    }

    public Command RetryCommand { get; }

    /// <summary>
    /// What the dialog draws: one instance per open sheet, made anew only when another sheet opens.
    /// </summary>
    public object? SheetContent => sheetContent;

    void Changed()
    {
        if (lifetime.IsClosed) return;
        // Rows and sheet content are rebuilt before the change is raised, so bindings read the new
        // state; after close nothing is rebuilt or raised.
        RebuildRows();
        RebuildSheet();
        Raise("");
    }

    object? sheetContent;
    bool hasVisibleRoots;

    void RebuildRows()
    {
        // Before the tree has loaded no rows are built, and hasVisibleRoots is false for the empty
        // and nothing-found checks.
        var visible = phase.IsLoaded ? VisibleRoots : [];
        hasVisibleRoots = visible.Count > 0;
        var next = new List<(string Key, TreeRowState State)>();
        foreach (var node in visible) Walk(node, 0, false);
        rows.Sync(next, Create, static (row, state) => row.Update(state));
        TreeRow Create(TreeRowState state) => state.Kind switch
        {
            TreeRowKind.Collection => new CollectionTreeRow(this, state),
            TreeRowKind.Document => new DocumentTreeRow(this, state),
            _ => new NoteTreeRow(this, state),
        };

        // The exact order the tree draws: a folder, then its subfolders, then its documents.
        void Walk(RagTreeNode node, int depth, bool transcripts)
        {
            var item = node.Collection;
            var expandable = CanExpand(node);
            var expanded = IsExpanded(node.Id);
            var summary = Summary(node);
            // Key prefixes keep folders, loading notes, failure notes and documents apart, so
            // rows.Sync can match rows across rebuilds; a document key also carries its folder id.
            next.Add(($"c:{node.Id}", new TreeRowState(TreeRowKind.Collection, depth)
            {
                Node = node,
                Collection = item,
                Title = item.Name,
                Detail = summary.IsLoading ? "Загрузка файлов" : summary.Count is { } count
                    ? FileFormat.FilesCount(count) : "Файлы не загружены",
                CanExpand = expandable,
                IsExpanded = expanded,
                IsRenaming = renamingId == item.Id,
                IsBusy = isRenaming,
                IsUploading = IsUploading(item.Id),
                Draft = renamingId == item.Id ? renameDraft : "",
            }));
            // Folded or non-expandable folders contribute only their own row.
            if (!expandable || !expanded) return;
            // The transcripts flag is inherited by every descendant of a transcripts folder.
            var inTranscripts = transcripts || RagTree.IsTranscripts(item.Name);
            foreach (var child in node.Children) Walk(child, depth + 1, inTranscripts);
            // Only leaf folders have document, loading or failure rows under them.
            if (item.Kind != RagCollectionKind.Leaf) return;
            if (loadingDocuments.Contains(node.Id))
            {
                next.Add(($"l:{node.Id}", new TreeRowState(TreeRowKind.Loading, depth + 1) { Collection = item }));
            }
            else if (DocumentsFailed(node.Id))
            {
                next.Add(($"f:{node.Id}", new TreeRowState(TreeRowKind.Failed, depth + 1) { Collection = item }));
            }
            else
            {
                foreach (var child in OrderedDocuments(node.Id, inTranscripts))
                    next.Add(($"d:{item.Id}:{child.Id}", new TreeRowState(TreeRowKind.Document, depth + 1)
                    {
                        Collection = item,
                        Document = child,
                        Title = child.DisplayName,
                        Detail = FileFormat.DocumentLabel(child.FileExtension, child.Size),
                    }));
            }
        }
    }

    /// <summary>One dialog content per open sheet: a sheet that stays open keeps its content.</summary>
    void RebuildSheet()
    {
        switch (sheet)
        {
            case null:
                sheetContent = null;
                return;
            case CollectionsSheet.Create or CollectionsSheet.Edit:
                // A new form is made only when a different sheet opens; the same sheet keeps its
                // content and is refreshed in place.
                if (sheetContent is not CollectionFormSheet form || form.Key != sheet.Id)
                    sheetContent = new CollectionFormSheet(this, sheet);
                ((CollectionFormSheet)sheetContent).Refresh();
                return;
            case CollectionsSheet.Move move:
                if (sheetContent is not MoveCollectionSheet screen || screen.Key != sheet.Id)
                    sheetContent = new MoveCollectionSheet(this, move);
                ((MoveCollectionSheet)sheetContent).Refresh();
                return;
            case CollectionsSheet.Delete delete:
                Confirm(
                    "Удаление коллекции",
                    $"Удалить «{delete.Collection.Name}»? Все вложенные коллекции и документы будут потеряны.",
                    () => _ = ConfirmDeleteAsync());
                return;
            case CollectionsSheet.DeleteDocument delete:
                Confirm(
                    "Удаление документа",
                    $"Удалить «{delete.Document.DisplayName}»? Чанки документа будут удалены из индекса.",
                    () => _ = ConfirmDeleteDocumentAsync());
                return;
            case CollectionsSheet.Access:
                // The access sheet draws the access model itself.
                sheetContent = access;
                return;
        }
    }

    void Confirm(string title, string message, Action confirm)
    {
        // Confirm is reached only from branches where the sheet is not null.
        if (sheetContent is not ConfirmSheet existing || existing.Key != sheet!.Id)
            sheetContent = new ConfirmSheet(
                title, message,
                () => sheetError,
                () => isSaving,
                () => Sheet = null,
                confirm) { Key = sheet!.Id };
        ((ConfirmSheet)sheetContent).Refresh();
    }

    #endregion

    /// <summary>The privileges the account grants the visible tree's controls.</summary>
    internal void ApplyAccount(SessionUser? user, FeatureAccess? featureAccess)
    {
        // Without a user the organization flags keep their previous values.
        if (user is not null)
        {
            hasOrganization = user.Organization is not null;
            organizationName = user.Organization?.DisplayName ?? "";
            // Only these two roles may create folders in the organization contour.
            canCreateShared = user.Role is "master_admin" or "super_admin";
        }
        if (featureAccess is not null)
            canCreatePersonal = !featureAccess.Permissions.TryGetValue("rag.create", out var create)
                                || create.Effective;
        contourTabs = [.. AvailableContours.Select(item =>
            new SegmentedTabs.Tab(item, RagContours.Title(item)))];
        Changed();
    }

    /// <summary>
    /// Switches the visible list — everything shown of the previous one is dropped and the
    /// new contour's tree is read from the start.
    /// </summary>
    public async Task SelectAsync(RagContour next)
    {
        // Selecting the contour already shown does not reload.
        if (next == contour) return;
        // The session bumps before anything else, so every load, search, upload or save still in
        // flight for the old contour finds a different number when it returns and drops its
        // result.
        session++;
        contour = next;
        searchCancel?.Cancel();
        collections = [];
        roots = [];
        documents.Clear();
        loadingDocuments.Clear();
        uploadsInFlight.Clear();
        collapsed.Clear();
        searchMatches = null;
        isSearching = false;
        renamingId = null;
        // Written directly to skip the setter; sheet error and access are reset on the lines that
        // follow.
        sheet = null;
        sheetError = null;
        access = null;
        // The field is written directly so that clearing the query does not schedule a search.
        query = "";
        phase = LoadPhase.Idle;
        Changed();
        await LoadAsync();
    }

    /// <summary>
    /// Reads the visible contour's whole tree, then the documents of its folders. The
    /// first load shows a wait and leads to the tree or the empty state; a repeated one goes
    /// on under the working tree and a failure is a notice, because the screen already shows
    /// something worth keeping. A load that returns after another began lost the race.
    /// </summary>
    public async Task LoadAsync()
    {
        // Each load takes a fresh number; a result is kept only if no later load has started
        // since, so overlapping reloads cannot apply an older list over a newer one.
        var request = ++loadRequest;
        var started = session;
        // Whether anything was loaded before decides whether a failure becomes the failed phase or
        // only a notice.
        var wasLoaded = phase.IsLoaded;
        if (!wasLoaded)
        {
            phase = LoadPhase.Loading;
            Changed();
        }
        IReadOnlyList<RagCollection> list;
        try
        {
            list = await services.Collections.ListAsync(contour, lifetime.Token);
        }
        catch (Exception error)
        {
            // A superseded, switched or cancelled load leaves without touching the phase; the load
            // that replaced it owns the screen.
            if (lifetime.IsClosed || request != loadRequest || started != session
                || KnowledgeErrorText.IsCancellation(error))
                return;
            if (wasLoaded)
                notices.Post(KnowledgeNoticeKind.Failure, "Не удалось загрузить коллекции");
            else
            {
                phase = LoadPhase.Failed(KnowledgeErrorText.Describe(error, "Не удалось загрузить коллекции"));
                Changed();
            }
            return;
        }
        if (lifetime.IsClosed || request != loadRequest || started != session) return;
        collections = list;
        roots = RagTree.Build(list);
        // Documents of folders that are no longer listed are dropped.
        var known = list.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        // The keys are copied first because removing from a Dictionary while enumerating its Keys
        // throws.
        foreach (var id in documents.Keys.Where(id => !known.Contains(id)).ToList())
            documents.Remove(id);
        // A reload keeps the folders the writer had folded.
        collapsed.IntersectWith(known);
        phase = LoadPhase.Loaded;
        Changed();
        // Documents are fetched only for leaf folders.
        await LoadDocumentsAsync(RagTree.LeafIds(roots));
    }

    /// <summary>
    /// Fetches what those folders hold, six at a time. A folder whose fetch failed says so in
    /// its row, and one notice reports the failure.
    /// </summary>
    public async Task LoadDocumentsAsync(IReadOnlyList<string> ids)
    {
        // Duplicate ids are dropped so each folder is fetched once.
        var targets = ids.Distinct(StringComparer.Ordinal).ToList();
        if (targets.Count == 0) return;
        var started = session;
        // Only folders with nothing cached show the wait; a reload keeps the tree being seen.
        loadingDocuments.UnionWith(targets.Where(id => !documents.ContainsKey(id)));
        Changed();
        var failed = false;
        // At most DocumentRequests fetches run at once.
        using var gate = new SemaphoreSlim(DocumentRequests);
        await Task.WhenAll(targets.Select(async id =>
        {
            await gate.WaitAsync();
            IReadOnlyList<RagDocument>? loaded = null;
            try
            {
                loaded = await services.Collections.DocumentsAsync(id, lifetime.Token);
            }
            catch
            {
                // A missing result marks the folder as failed below.
            }
            finally
            {
                gate.Release();
            }
            // After a contour switch these sets were already cleared, so a stale result neither
            // writes documents nor touches the loading set.
            if (lifetime.IsClosed || started != session) return;
            // A failed reload of a folder that already had documents keeps the old list, so that
            // row still shows files and only the notice reports the failure.
            if (loaded is not null) documents[id] = loaded;
            else failed = true;
            loadingDocuments.Remove(id);
            Changed();
        }));
        // All failures of one pass produce a single notice, not one per folder.
        if (failed && started == session && !lifetime.IsClosed)
            notices.Post(KnowledgeNoticeKind.Failure, "Не удалось загрузить часть документов");
    }

    /// <summary>Opens or folds a row.</summary>
    public void Toggle(RagTreeNode node)
    {
        if (!CanExpand(node)) return;
        // Remove returns false for a folder that was open, which then gets folded.
        if (!collapsed.Remove(node.Id)) collapsed.Add(node.Id);
        Changed();
    }

    /// <summary>
    /// Restarts the search: the old matches are gone on the spot, and the request waits out
    /// the quiet period — a newer query, or an empty one, cancels it first.
    /// </summary>
    void ScheduleSearch()
    {
        searchCancel?.Cancel();
        searchMatches = null;
        var text = query.Trim();
        // Only leaf folders are searched; with no leaves, or a blank query, no request is made.
        var ids = RagTree.LeafIds(roots).Distinct(StringComparer.Ordinal).ToList();
        if (text.Length == 0 || ids.Count == 0)
        {
            isSearching = false;
            return;
        }
        isSearching = true;
        // Linked to the lifetime so that closing the screen also cancels a pending search.
        searchCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        searchTask = SearchAsync(text, ids, session, searchCancel.Token);
    }

    /// <summary>
    /// Waits out the quiet period, then asks the server and marks what was matched. A cleared
    /// field, another session or the account going away cancel the wait — the wrong results
    /// never land, however long the request took.
    /// </summary>
    async Task SearchAsync(string text, IReadOnlyList<string> ids, int started, CancellationToken cancellation)
    {
        try
        {
            // Yielding first hands the task back before any of the body runs, so even when the
            // injected sleep and the service complete synchronously the result lands after the
            // Query setter has finished its own Changed.
            await Task.Yield();
            await sleep(SearchDelay, cancellation);
            // Checked again after each await, so a cancel that arrives just as the wait or request
            // completes still discards the hits.
            cancellation.ThrowIfCancellationRequested();
            var hits = await services.Collections.SearchAsync(text, ids, SearchLimit, cancellation);
            cancellation.ThrowIfCancellationRequested();
            FinishSearch(new RagSearchMatches(hits), started);
        }
        catch (Exception error)
        {
            // Local matching carries on over whatever loaded.
            if (cancellation.IsCancellationRequested || KnowledgeErrorText.IsCancellation(error)) return;
            notices.Post(KnowledgeNoticeKind.Failure, "Не удалось выполнить поиск");
            // The pass still finishes, so IsSearching clears even after a failure.
            FinishSearch(new RagSearchMatches(null, null), started);
        }
    }

    void FinishSearch(RagSearchMatches matches, int started)
    {
        // Matches from a previous contour are discarded.
        if (started != session) return;
        searchMatches = matches;
        isSearching = false;
        Changed();
    }

    /// <summary>The pass that runs after the writer stops typing — tests await it.</summary>
    internal Task WaitForSearchAsync() => searchTask;

    Task searchTask = Task.CompletedTask;

    #region What the sheet does

    /// <summary>
    /// Creates the folder under the parent the sheet carries, or at the root of the visible
    /// contour without one. Returns whether the write succeeded — only then the composer closes.
    /// </summary>
    public async Task<bool> CreateAsync(string name, string description)
    {
        // Without a create sheet or with a blank name nothing is sent and the composer stays open.
        if (sheet is not CollectionsSheet.Create { Parent: var parent } || name.Trim().Length == 0) return false;
        return await SaveAsync("Ошибка при создании", "Коллекция создана", async () =>
        {
            await services.Collections.CreateAsync(
                name.Trim(), description.Trim(),
                parent?.Scope ?? (contour == RagContour.Organization ? "organization" : "personal"),
                parent?.TeamId, parent?.Id, lifetime.Token);
            // Clearing the query makes sure the new folder is not hidden by the current filter.
            Query = "";
            // The parent reads with its subfolders from this load on.
            if (parent is not null) collapsed.Remove(parent.Id);
        });
    }

    /// <summary>
    /// Saves the name and the description; an unchanged form closes without a request.
    /// </summary>
    public async Task<bool> SaveDetailsAsync(string name, string description)
    {
        if (sheet is not CollectionsSheet.Edit { Collection: var collection } || name.Trim().Length == 0) return false;
        var trimmedName = name.Trim();
        var trimmedDescription = description.Trim();
        // Both values are compared after trimming, so whitespace-only edits count as unchanged.
        if (trimmedName == collection.Name && trimmedDescription == collection.Description)
        {
            Sheet = null;
            return true;
        }
        return await SaveAsync("Ошибка при редактировании", "Коллекция обновлена",
            () => services.Collections.UpdateAsync(collection.Id, trimmedName, trimmedDescription, lifetime.Token));
    }

    /// <summary>Changes the parent — an empty value is also a real choice, the contour root.</summary>
    public async Task<bool> MoveAsync(string? parentId)
    {
        if (sheet is not CollectionsSheet.Move { Collection: var collection }) return false;
        return await SaveAsync("Ошибка при перемещении", "Коллекция перемещена", async () =>
        {
            // A null parent moves the folder to the contour root.
            await services.Collections.MoveAsync(collection.Id, parentId, lifetime.Token);
            // The new parent reads with its new subtree from the reload on.
            if (parentId is not null) collapsed.Remove(parentId);
        });
    }

    /// <summary>The destructive action behind the warning — the only path that deletes a folder.</summary>
    public async Task ConfirmDeleteAsync()
    {
        if (sheet is not CollectionsSheet.Delete { Collection: var collection }) return;
        await SaveAsync("Ошибка при удалении", "Коллекция удалена",
            () => services.Collections.DeleteAsync(collection.Id, lifetime.Token));
    }

    /// <summary>The destructive action behind the warning — deletes one document.</summary>
    public async Task ConfirmDeleteDocumentAsync()
    {
        if (sheet is not CollectionsSheet.DeleteDocument { Collection: var collection, Document: var document }) return;
        // Deleting a document reloads only that folder's documents, not the whole tree.
        await SaveAsync(
            "Ошибка при удалении", "Документ удалён",
            () => services.Collections.DeleteDocumentAsync(collection.Id, document.Id, lifetime.Token),
            [collection.Id]);
    }

    async Task<bool> SaveAsync(string failure, string success, Func<Task> action,
        IReadOnlyList<string>? reload = null)
    {
        // A second save while one runs returns false without sending anything.
        if (isSaving) return false;
        isSaving = true;
        sheetError = null;
        Changed();
        var started = session;
        // The sheet id is remembered to decide afterwards whether the error belongs in the sheet
        // or in a notice, and whether success may close it.
        var openedSheet = sheet?.Id;
        try { await action(); }
        catch (Exception error)
        {
            if (lifetime.IsClosed) return false;
            isSaving = false;
            // A save from an older session or a cancelled one ends silently: the busy flag clears,
            // but there is no error and no notice.
            if (started != session || KnowledgeErrorText.IsCancellation(error)) { Changed(); return false; }
            var message = KnowledgeErrorText.Describe(error, failure);
            // The sheet still open shows the reason; once it closed, a notice does.
            if (sheet?.Id == openedSheet) sheetError = message;
            else notices.Post(KnowledgeNoticeKind.Failure, message);
            Changed();
            return false;
        }
        if (lifetime.IsClosed) return false;
        isSaving = false;
        if (started != session)
        {
            Changed();
            return false;
        }
        notices.Post(KnowledgeNoticeKind.Success, success);
        // The sheet closes only if the one that started the save is still open; a sheet opened
        // meanwhile stays.
        if (sheet?.Id == openedSheet)
        {
            sheet = null;
            access = null;
        }
        Changed();
        // The reload is awaited before returning, so a caller that awaits the save also sees the
        // refreshed tree.
        if (reload is not null) await LoadDocumentsAsync(reload);
        else await LoadAsync();
        return true;
    }

    #endregion

    #region Inline rename

    public void BeginRename(RagCollection collection)
    {
        renameDraft = collection.Name;
        renamingId = collection.Id;
        Changed();
    }

    /// <summary>Closes the row without a write; a rename already sent keeps its own state.</summary>
    public void CancelRename()
    {
        // Once a rename has been sent it cannot be cancelled.
        if (isRenaming) return;
        renamingId = null;
        Changed();
    }

    /// <summary>
    /// Sends just the new name; the description stays as it is.
    /// </summary>
    public async Task CommitRenameAsync()
    {
        var id = renamingId;
        // The folder must still be listed; otherwise the commit does nothing and the row stays in
        // rename mode.
        if (id is null || isRenaming
            || collections.FirstOrDefault(item => item.Id == id) is not { } item) return;
        var name = renameDraft.Trim();
        // A blank or unchanged name closes the row without a request.
        if (name.Length == 0 || name == item.Name)
        {
            renamingId = null;
            Changed();
            return;
        }
        isRenaming = true;
        Changed();
        var started = session;
        // A null description is what leaves the description untouched.
        try { await services.Collections.UpdateAsync(id, name, null, lifetime.Token); }
        catch (Exception error)
        {
            if (lifetime.IsClosed) return;
            isRenaming = false;
            if (started != session || KnowledgeErrorText.IsCancellation(error)) { Changed(); return; }
            notices.Post(KnowledgeNoticeKind.Failure, KnowledgeErrorText.Describe(error, "Ошибка при редактировании"));
            Changed();
            return;
        }
        if (lifetime.IsClosed) return;
        isRenaming = false;
        if (started != session) { Changed(); return; }
        notices.Post(KnowledgeNoticeKind.Success, "Коллекция обновлена");
        renamingId = null;
        Changed();
        await LoadAsync();
    }

    #endregion

    #region Planting files

    /// <summary>
    /// Opens the system picker and uploads what was chosen into the folder.
    /// </summary>
    public async Task ChooseFilesAsync(RagCollection collection)
    {
        var panel = panels();
        if (panel is null) return;
        var chosen = await panel.ChooseFilesAsync(FileFormat.CollectionExtensions);
        // An empty choice, or a screen closed while the picker was open, uploads nothing.
        if (chosen.Count == 0 || lifetime.IsClosed) return;
        await UploadAsync(chosen, collection);
    }

    /// <summary>
    /// Uploads each file this list accepts into the folder, reports the result in one notice,
    /// and reads the documents of the folders touched again: an upload may place the file into
    /// another folder.
    /// </summary>
    public async Task UploadAsync(IReadOnlyList<LocalItem> items, RagCollection collection)
    {
        var extensions = FileFormat.CollectionExtensions;
        var selection = new FileSelection(items, extensions);
        var rejection = selection.RejectionMessage(extensions);
        if (selection.Accepted.Count == 0)
        {
            // An all-rejected drop says so; an empty picker choice stays silent.
            if (rejection is not null) notices.Post(KnowledgeNoticeKind.Failure, rejection);
            return;
        }
        var started = session;
        // The ledger goes on the working tree at once — one drop may stay in flight for a
        // minute, and opening the folder in the meantime must show it as busy.
        uploadsInFlight[collection.Id] = uploadsInFlight.GetValueOrDefault(collection.Id) + selection.Accepted.Count;
        Changed();
        var uploaded = 0;
        var relocated = false;
        var touched = new List<string> { collection.Id };
        string? lastFailure = null;
        foreach (var item in selection.Accepted)
        {
            try
            {
                var file = await LocalFile.ReadAsync(item, lifetime.Token);
                var receipt = await services.Collections.UploadDocumentAsync(collection.Id, file, lifetime.Token);
                uploaded++;
                if (receipt.CollectionId != collection.Id)
                {
                    relocated = true;
                    touched.Add(receipt.CollectionId);
                }
            }
            catch (Exception error)
            {
                // Only the last failure is shown.
                lastFailure = KnowledgeErrorText.Describe(error, "Ошибка при загрузке");
            }
            // After a contour switch or close the upload stops reporting; SelectAsync has already
            // cleared the ledger.
            if (lifetime.IsClosed || started != session) return;
            // The default of 1 makes a missing entry end at 0 and be removed instead of going
            // negative.
            var left = uploadsInFlight.GetValueOrDefault(collection.Id, 1) - 1;
            if (left > 0) uploadsInFlight[collection.Id] = left;
            else uploadsInFlight.Remove(collection.Id);
            Changed();
        }
        if (uploaded > 0)
        {
            // The target folder is unfolded so the new files can be seen.
            collapsed.Remove(collection.Id);
            Changed();
            await LoadDocumentsAsync(touched);
            if (lifetime.IsClosed || started != session) return;
        }
        var total = selection.Accepted.Count;
        // A failure outranks a rejection, which outranks success. With 3 accepted and 2 uploaded
        // the notice reads "Загружено 2 из 3. " followed by the last error.
        if (lastFailure is not null)
        {
            var batch = total > 1 ? $"Загружено {uploaded} из {total}. " : "";
            notices.Post(KnowledgeNoticeKind.Failure, batch + lastFailure);
        }
        else if (rejection is not null)
        {
            notices.Post(KnowledgeNoticeKind.Failure, rejection);
        }
        else if (uploaded == 1)
        {
            notices.Post(KnowledgeNoticeKind.Success,
                relocated ? "Документ загружен и разложен в другую коллекцию" : "Документ загружен");
        }
        else notices.Post(KnowledgeNoticeKind.Success, $"Документов загружено: {uploaded}");
    }

    #endregion

    #region Access

    /// <summary>
    /// Replaces the dialog with the access screen of the folder.
    /// </summary>
    public void OpenAccess(RagCollection collection)
    {
        var screen = new FolderAccessModel(
            collection.Id, collection.Name, services.Collections,
            () => _ = LoadAsync(), () => Sheet = null, lifetime);
        // Fields are set directly so Changed runs once with both the sheet and its access model in
        // place.
        sheet = new CollectionsSheet.Access(collection);
        sheetError = null;
        access = screen;
        Changed();
        // The access screen loads on its own; this method returns without waiting for it.
        screen.LoadAsync();
    }

    #endregion

    #region Menu

    /// <summary>
    /// Every action the collection's capabilities allow, in the desktop order.
    /// </summary>
    public IReadOnlyList<KnowledgeMenuItem> Menu(RagCollection collection)
    {
        var items = new List<KnowledgeMenuItem>();
        if (collection.Capabilities.Contribute)
            items.Add(new KnowledgeMenuItem("Добавить подколлекцию",
                () => Sheet = new CollectionsSheet.Create(collection), false));
        if (collection.Capabilities.Manage)
        {
            items.Add(new KnowledgeMenuItem("Переименовать", () => BeginRename(collection), false));
            items.Add(new KnowledgeMenuItem("Редактировать",
                () => Sheet = new CollectionsSheet.Edit(collection), false));
            // Move is offered only when at least one target exists.
            if (MoveTargets(collection).Count > 0)
                items.Add(new KnowledgeMenuItem("Переместить",
                    () => Sheet = new CollectionsSheet.Move(collection), false));
            // Access is offered only for root folders.
            if (collection.ParentId is null)
                items.Add(new KnowledgeMenuItem("Доступ", () => OpenAccess(collection), false));
            items.Add(KnowledgeMenuItem.Separator);
            items.Add(new KnowledgeMenuItem("Удалить",
                () => Sheet = new CollectionsSheet.Delete(collection), true));
        }
        return items;
    }

    #endregion

    #region Initial state (tests drive the tree through these)

    /// <summary>Injects a forest as already shown, instead of reading one through the services.</summary>
    internal void Show(
        IReadOnlyList<RagCollection> shown,
        IReadOnlyDictionary<string, IReadOnlyList<RagDocument>>? shownDocuments = null,
        LoadPhase? shownPhase = null,
        RagContour shownContour = RagContour.Personal)
    {
        contour = shownContour;
        collections = shown;
        roots = RagTree.Build(shown);
        documents.Clear();
        foreach (var (id, loaded) in shownDocuments ?? new Dictionary<string, IReadOnlyList<RagDocument>>())
            documents[id] = loaded;
        phase = shownPhase ?? LoadPhase.Loaded;
        Changed();
    }

    /// <summary>Injects the in-flight and failed document buckets alongside the forest.</summary>
    internal void Show(
        IEnumerable<string> loading,
        IReadOnlyDictionary<string, int> uploading,
        IEnumerable<string> shownCollapsed)
    {
        loadingDocuments.Clear();
        loadingDocuments.UnionWith(loading);
        uploadsInFlight.Clear();
        foreach (var (id, count) in uploading) uploadsInFlight[id] = count;
        collapsed.Clear();
        collapsed.UnionWith(shownCollapsed);
        Changed();
    }

    #endregion
}
