/*
 * Coordinates the knowledge section: it switches between the bases and RAG-collection areas, loads
 * each area on demand, loads account data, and keeps the sidebar list of bases current. The
 * constructor builds one notice center and the two area models, all tied to one lifetime. That
 * lifetime's token cancels account requests, and its closed flag stops loads and notifications
 * after Dispose. Property changes in either area model and area switches all run through Changed,
 * which re-subscribes to the opened base, refreshes the sidebar rows and raises a change
 * notification. An area reloads only when it is not already loading and its last load is older
 * than StaleAfter.
 */
using Zenvivia.UI.Design;
using System.ComponentModel;
using Zenvivia.Core;
using Zenvivia.Core.Knowledge;

namespace Zenvivia.UI.Knowledge;

public static class KnowledgeAreas
{
    /// <summary>
    /// Any area other than Bases gets the collections title.
    /// </summary>
    public static string Title(this KnowledgeArea area) => area switch
    {
        KnowledgeArea.Bases => "Базы знаний",
        _ => "RAG-коллекции"
    };
}

public sealed record KnowledgeSidebarBase(
    string Id,
    string Name,
    bool IsSelected,
    Command OpenCommand);

public sealed class KnowledgeModel : Observable, IDisposable
{
    /// <summary>
    /// Data loaded 45 seconds ago is reused. Data loaded 61 seconds ago is fetched again the next
    /// time its area is shown.
    /// </summary>
    internal static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(60);

    private readonly KnowledgeLifetime lifetime = new();
    /// <summary>
    /// Time each area last started a load, written before that load is awaited.
    /// </summary>
    private readonly Dictionary<KnowledgeArea, DateTimeOffset> loadedAt = new();
    private readonly KnowledgeServices services;
    private readonly Func<DateTimeOffset> now;
    private KnowledgeArea area;
    private bool isAccountLoaded;
    /// <summary>
    /// The opened base whose PropertyChanged is currently handled, kept so the handler can be
    /// detached when a different base opens.
    /// </summary>
    private KnowledgeBaseFilesModel? watched;
    /// <summary>
    /// Cached sidebar rows, replaced only when the bases or the selection actually differ.
    /// </summary>
    private IReadOnlyList<KnowledgeSidebarBase> sidebarBases = [];

    public KnowledgeModel(
        KnowledgeServices services,
        Func<TimeSpan, CancellationToken, Task>? sleep = null,
        Func<DateTimeOffset>? now = null,
        IKnowledgeFilePanels? filePanels = null)
    {
        this.services = services;
        // The clock can be injected, and defaults to UTC now.
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        FilePanels = filePanels;
        // The same delay function serves the notices and the collections model, so replacing it
        // affects both.
        Func<TimeSpan, CancellationToken, Task> wait = sleep ?? Task.Delay;
        Notices = new KnowledgeNoticeCenter(wait);
        Bases = new KnowledgeBasesModel(
            services,
            Notices,
            lifetime,
            () => FilePanels);
        Collections = new RagCollectionsModel(
            services,
            Notices,
            lifetime,
            wait,
            () => FilePanels);
        Bases.PropertyChanged += (_, _) => Changed();
        Collections.PropertyChanged += (_, _) => Changed();
        ShowBasesCommand = new Command(() => ShowAsync(KnowledgeArea.Bases));
        ShowCollectionsCommand = new Command(() => ShowAsync(KnowledgeArea.Collections));
        AddBaseCommand = new Command(() => Bases.Sheet = new BasesSheet.Create());
        CreateFolderCommand = new Command(() =>
        {
            // Re-checked when the command runs, so the create sheet opens only in the collections
            // area when root creation is allowed and the list is loaded.
            if (CanCreateFolder)
            {
                Collections.Sheet = new CollectionsSheet.Create(null);
            }
        });
    }

    public KnowledgeArea Area => area;
    public KnowledgeBasesModel Bases { get; }
    public RagCollectionsModel Collections { get; }
    public KnowledgeNoticeCenter Notices { get; }
    public IKnowledgeFilePanels? FilePanels { get; set; }

    public async Task ActivateAsync()
    {
        if (lifetime.IsClosed)
        {
            return;
        }
        // The account load starts before the area load and is awaited after it, so both run
        // concurrently.
        Task account = LoadAccountIfNeededAsync();
        await LoadAreaAsync();
        await account;
    }

    public async Task SelectAsync(KnowledgeArea next)
    {
        // Choosing the current area, or any area after Dispose, does nothing.
        if (next == area || lifetime.IsClosed)
        {
            return;
        }
        area = next;
        Changed();
        await LoadAreaAsync();
    }

    private async Task LoadAreaAsync()
    {
        KnowledgeArea shown = area;
        LoadPhase phase = shown == KnowledgeArea.Bases
            ? Bases.Phase
            : Collections.Phase;
        // A loading area is left alone. A loaded area reloads only once its timestamp is at least
        // StaleAfter old, and a loaded area with no timestamp is not reloaded. Every other phase
        // falls through and loads.
        switch (phase.Kind)
        {
            case LoadPhaseKind.Loading:
                return;
            case LoadPhaseKind.Loaded:
                if (!loadedAt.TryGetValue(shown, out DateTimeOffset when)
                    || now() - when < StaleAfter)
                {
                    return;
                }
                break;
        }
        // Stamped before awaiting, so the age is counted from when the request began.
        loadedAt[shown] = now();
        if (shown == KnowledgeArea.Collections)
        {
            await Collections.LoadAsync();
        }
        else if (Bases.Opened is null)
        {
            // The bases list loads only while no single base is open.
            await Bases.LoadAsync();
        }
    }

    private async Task LoadAccountIfNeededAsync()
    {
        if (isAccountLoaded)
        {
            return;
        }
        // All three requests start together. AttemptAsync turns a failure in any of them into null
        // instead of an exception.
        Task<SessionUser?> loadingAccount = AttemptAsync(
            services.Account.CurrentUserAsync);
        Task<FeatureAccess?> loadingAccess = AttemptAsync(
            services.Account.FeatureAccessAsync);
        Task<FeatureFlags?> loadingFlags = AttemptAsync(
            services.Account.FeatureFlagsAsync);
        SessionUser? user = await loadingAccount;
        FeatureAccess? access = await loadingAccess;
        FeatureFlags? flags = await loadingFlags;
        // Results that arrive after Dispose are dropped.
        if (lifetime.IsClosed)
        {
            return;
        }
        Collections.ApplyAccount(user, access);
        // Rich upload is on only when the flags loaded and this flag is enabled.
        Bases.IsRichUploadEnabled = flags?.IsEnabled(
            "knowledge-base-rich-upload") == true;
        // Partial results are still applied above. This flag stays false unless all three requests
        // succeeded, so a later activation retries them.
        isAccountLoaded = user is not null && access is not null && flags is not null;
    }

    private async Task<T?> AttemptAsync<T>(
        Func<CancellationToken, Task<T>> request) where T : class
    {
        try
        {
            // Any exception, including cancellation through the lifetime token, yields null.
            return await request(lifetime.Token);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public bool IsBases => area == KnowledgeArea.Bases;
    public bool IsCollections => area == KnowledgeArea.Collections;
    /// <summary>
    /// Setting the tab starts a switch but does not wait for its load.
    /// </summary>
    public KnowledgeArea AreaTab { get => area; set => SelectAsync(value); }
    public KnowledgeBaseFilesModel? OpenedBase => IsBases ? Bases.Opened : null;
    public bool ShowsBaseFiles => OpenedBase is not null;
    public bool ShowsMainPage => OpenedBase is null;
    public bool ShowsCreateFolder => IsCollections && Collections.CanCreateRoot;
    public bool CanCreateFolder => ShowsCreateFolder && Collections.Phase.IsLoaded;
    public bool ShowsContours => IsCollections && Collections.AvailableContours.Count > 1;
    public bool ShowsCollectionsSearching => IsCollections && Collections.IsSearching;
    /// <summary>
    /// The collections area shows its own sheet. Otherwise an open base's delete sheet takes
    /// precedence over the bases-level sheet.
    /// </summary>
    public object? ActiveSheet => IsCollections
        ? Collections.SheetContent
        : Bases.Opened?.DeleteSheet ?? (object?)Bases.SheetContent;
    public bool IsBasesListSelected => IsBases && Bases.Opened is null;
    public IReadOnlyList<KnowledgeSidebarBase> SidebarBases => sidebarBases;
    public bool ShowsSidebarBases => IsBases && sidebarBases.Count > 0;
    public int SidebarBasesCount => sidebarBases.Count;
    /// <summary>
    /// Shown only in the bases area when no bases are listed and the last load failed.
    /// </summary>
    public bool ShowsSidebarFailure =>
        IsBases && Bases.Bases.Count == 0 && Bases.Phase.IsFailed;
    public Command ShowBasesCommand { get; }
    public Command ShowCollectionsCommand { get; }
    public Command AddBaseCommand { get; }
    public Command CreateFolderCommand { get; }

    private async Task ShowAsync(KnowledgeArea next)
    {
        // An open base is closed before switching, even when next is already the current area.
        if (Bases.Opened is not null)
        {
            await Bases.CloseBaseAsync();
        }
        await SelectAsync(next);
    }

    private void Changed()
    {
        if (lifetime.IsClosed)
        {
            return;
        }
        // Moves the handler from the previously opened base to the current one.
        if (!ReferenceEquals(watched, Bases.Opened))
        {
            if (watched is not null)
            {
                watched.PropertyChanged -= OnOpenedChanged;
            }
            watched = Bases.Opened;
            if (watched is not null)
            {
                watched.PropertyChanged += OnOpenedChanged;
            }
        }
        string? openedId = Bases.Opened?.Base.Id;
        // Rows are compared as (Id, Name, IsSelected) tuples and rebuilt only when that sequence
        // differs, so an unchanged sidebar keeps its row objects and commands.
        if (!Bases.Bases
            .Select(item => (item.Id, item.Name, IsSelected: item.Id == openedId))
            .SequenceEqual(sidebarBases.Select(
                row => (row.Id, row.Name, row.IsSelected))))
        {
            var rows = new List<KnowledgeSidebarBase>();
            rows.AddRange(Bases.Bases.Select(item => new KnowledgeSidebarBase(
                item.Id,
                item.Name,
                item.Id == openedId,
                new Command(() => Bases.OpenAsync(item)))));
            sidebarBases = rows;
        }
        // An empty property name is the INotifyPropertyChanged convention for all properties
        // changed.
        Raise(string.Empty);
        CreateFolderCommand.RaiseCanExecuteChanged();
    }

    private void OnOpenedChanged(object? sender, PropertyChangedEventArgs e)
        => Raise(nameof(ActiveSheet));

    public void Dispose()
    {
        // A second Dispose does nothing because the lifetime is already closed.
        if (lifetime.IsClosed)
        {
            return;
        }
        lifetime.Close();
        Notices.Dispose();
        Bases.Close();
    }

    internal void Show(KnowledgeArea shown)
    {
        // Sets the area and notifies, but unlike SelectAsync it starts no load.
        area = shown;
        Changed();
    }
}
