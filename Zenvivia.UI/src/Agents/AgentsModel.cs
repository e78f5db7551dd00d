/*
 * Runs the agents section: it tracks which screen is shown (catalog, agent home or agent
 * settings), loads the catalog as one list per scope, and loads the session context once. The
 * session context holds capabilities, user, feature access and models, and it is shared with child
 * screens through Context. Each state setter stores its value and then calls Context.Touch. Each
 * navigation method closes the current screens before it builds a new screen model, and it starts
 * that model's load without awaiting it. Debouncer runs a delayed action, and scheduling a new one
 * cancels the action still waiting.
 */
using Zenvivia.Core;
using Zenvivia.Core.Agents;

namespace Zenvivia.UI.Agents;

public sealed class AgentsModel : IDisposable
{
    /// <summary>
    /// Callbacks and Desktop are stored on the shared Context, not in this class, so screen models
    /// built from Context read the same values.
    /// </summary>
    public System.Action<string>? OnOpenChat
    {
        get => Context.OnOpenChat;
        set => Context.OnOpenChat = value;
    }
    public System.Action<string>? OnOpenExistingChat
    {
        get => Context.OnOpenExistingChat;
        set => Context.OnOpenExistingChat = value;
    }
    public System.Action<string, string>? OnStartChat
    {
        get => Context.OnStartChat;
        set => Context.OnStartChat = value;
    }
    public System.Action<string>? OnOpenWorkflow
    {
        get => Context.OnOpenWorkflow;
        set => Context.OnOpenWorkflow = value;
    }
    public System.Action? OnAddIntegration
    {
        get => Context.OnAddIntegration;
        set => Context.OnAddIntegration = value;
    }

    public IAgentsDesktop? Desktop
    {
        get => Context.Desktop;
        // Assigning null stores NoDesktop.Instance, so this setter never leaves Context.Desktop
        // null.
        set => Context.Desktop = value ?? NoDesktop.Instance;
    }

    public event System.Action? Changed
    {
        add => Context.Changed += value;
        remove => Context.Changed -= value;
    }

    internal AgentsContext Context { get; }

    /// <summary>
    /// Holds every scope once, in enum declaration order, and catalog loading, AllAgents and
    /// ShownScopes all follow this order.
    /// </summary>
    static readonly AgentCatalogScope[] Scopes = System.Enum.GetValues<AgentCatalogScope>();

    /// <summary>
    /// Becomes true only after both capabilities and user have loaded, or after Seed, while
    /// contextLoad holds the read still in flight so overlapping activations share it.
    /// </summary>
    bool isContextLoaded;
    System.Threading.Tasks.Task? contextLoad;
    AgentsRoute route = AgentsRoute.Catalog;
    CatalogFilter filter;
    string query = "";
    CreateAgentModel? creation;
    AgentHomeModel? home;
    AgentSettingsModel? settings;

    /// <summary>
    /// A scope missing here reads as Idle through Group, and an empty dictionary means the catalog
    /// has never started loading.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<AgentCatalogScope, Loadable<System.Collections.Generic.IReadOnlyList<AgentSummary>>> groups
        = new();

    public AgentsModel(
        Zenvivia.Core.Agents.AgentsServices services,
        System.Func<System.TimeSpan, System.Threading.CancellationToken, System.Threading.Tasks.Task>? sleep = null,
        System.Func<System.DateTimeOffset>? now = null)
    {
        // When no sleep or clock is passed, Task.Delay and DateTimeOffset.UtcNow are used.
        Context = new AgentsContext(
            services,
            sleep ?? System.Threading.Tasks.Task.Delay,
            now ?? (() => System.DateTimeOffset.UtcNow))
        {
            // These delegates let screens built from Context navigate through this model, and
            // ReloadCatalog is quiet so a failed refresh keeps lists already loaded.
            ShowCatalog = ShowCatalog,
            OpenAgent = OpenAgent,
            OpenSettings = id => OpenSettings(id),
            ReloadCatalog = () => LoadCatalogAsync(quiet: true),
            Created = Created
        };
    }

    internal AgentsRoute Route
    {
        get => route;
        private set
        {
            route = value;
            Context.Touch();
        }
    }

    internal CatalogFilter Filter
    {
        get => filter;
        set
        {
            filter = value;
            Context.Touch();
        }
    }

    internal string Query
    {
        get => query;
        set
        {
            query = value;
            Context.Touch();
        }
    }

    internal CreateAgentModel? Creation
    {
        get => creation;
        set
        {
            creation = value;
            Context.Touch();
        }
    }

    internal AgentHomeModel? Home
    {
        get => home;
        private set
        {
            home = value;
            Context.Touch();
        }
    }

    internal AgentSettingsModel? Settings
    {
        get => settings;
        private set
        {
            settings = value;
            Context.Touch();
        }
    }

    public async System.Threading.Tasks.Task ActivateAsync()
    {
        // The context read starts first and runs alongside the catalog load, which happens only
        // while groups is empty, so later activations do not refetch the catalog here.
        var loadingContext = LoadContextAsync();
        if (groups.Count == 0) await LoadCatalogAsync();
        await loadingContext;
        // An open home refetches its chats, so one just made in its chat is listed on return.
        if (Home is { State: HomeState.Loaded, IsPlatformAdmin: false } open) await open.LoadChatsAsync();
    }

    public void ShowAgent(string id) => OpenAgent(id);

    public void ShowAgentSettings(string id) => OpenSettings(id);

    /// <summary>
    /// False when no settings screen is open.
    /// </summary>
    public bool HasUnsavedChanges => Settings?.IsDirty == true;

    /// <summary>
    /// Built from every loaded agent, ignoring Query and Filter.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<SearchItem> SearchItems =>
        new System.Collections.Generic.List<SearchItem>(AllAgents.Select(item =>
            new SearchItem(item.Id, item.Agent.Name, CatalogRules.CardDescription(item.Agent))));

    internal AgentsNotice Notice => Context.Notice;
    AgentsServices Services => Context.Services;
    internal AgentCapabilities Capabilities => Context.Capabilities;
    internal SessionUser User => Context.User;
    internal System.Collections.Generic.IReadOnlyList<ModelOption> Models => Context.Models;
    internal bool IsPlatformAdmin => Context.IsPlatformAdmin;
    internal bool CanCreateAgents => Context.CanCreateAgents;

    internal void DismissNotice() => Context.DismissNotice();

    async System.Threading.Tasks.Task LoadContextAsync()
    {
        if (isContextLoaded) return;
        // Reuses an in-flight read, and the finally clears it only if it is still the same task,
        // so after a partial failure the next call reads again.
        var loading = contextLoad ?? (contextLoad = ReadContextAsync());
        try { await loading; }
        finally { if (ReferenceEquals(contextLoad, loading)) contextLoad = null; }
    }

    async System.Threading.Tasks.Task ReadContextAsync()
    {
        // All four requests start before any await so they run concurrently, and a failed one
        // yields null, which keeps the previous context value.
        var capabilitiesTask = AttemptAsync(() => Services.Agents.CapabilitiesAsync());
        var userTask = AttemptAsync(() => Services.Directory.CurrentUserAsync());
        var accessTask = AttemptAsync(() => Services.Directory.FeatureAccessAsync());
        var modelsTask = AttemptAsync(() => Services.Directory.ModelsAsync());
        var loadedCapabilities = await capabilitiesTask;
        var loadedUser = await userTask;
        Context.Capabilities = loadedCapabilities ?? Context.Capabilities;
        Context.User = loadedUser ?? Context.User;
        Context.FeatureAccess = await accessTask ?? Context.FeatureAccess;
        Context.Models = await modelsTask ?? Context.Models;
        // Failures of feature access or models do not block this flag, but a missing user or
        // missing capabilities does. For example, if only the user request fails, the next
        // ActivateAsync repeats all four requests.
        isContextLoaded = loadedCapabilities is not null && loadedUser is not null;
    }

    static async System.Threading.Tasks.Task<T?> AttemptAsync<T>(
        System.Func<System.Threading.Tasks.Task<T>> request)
        where T : class
    {
        // Any exception, including cancellation, becomes null.
        try { return await request(); }
        catch (System.Exception) { return null; }
    }

    internal Loadable<System.Collections.Generic.IReadOnlyList<AgentSummary>> Group(AgentCatalogScope scope) =>
        groups.GetValueOrDefault(scope, Loadable<System.Collections.Generic.IReadOnlyList<AgentSummary>>.Idle);

    async System.Threading.Tasks.Task<Loadable<System.Collections.Generic.IReadOnlyList<AgentSummary>>> LoadGroupAsync(
        AgentCatalogScope scope)
    {
        // A failure becomes a Failed entry carrying AgentFormat.Message of the exception and a
        // fixed fallback text, so one scope failing does not stop the others.
        try { return Loadable<System.Collections.Generic.IReadOnlyList<AgentSummary>>.Loaded(await Services.Agents.AgentsAsync(scope)); }
        catch (System.Exception ex) { return Loadable<System.Collections.Generic.IReadOnlyList<AgentSummary>>.Failed(AgentFormat.Message(ex, "Не удалось загрузить эту группу агентов")); }
    }

    internal async System.Threading.Tasks.Task LoadCatalogAsync(bool quiet = false)
    {
        if (!quiet)
        {
            // Only scopes without a list are set to Loading, so lists already shown stay visible
            // during the reload.
            foreach (var scope in Scopes.Where(scope => Group(scope).Value is null))
                groups[scope] = Loadable<System.Collections.Generic.IReadOnlyList<AgentSummary>>.Loading;
            Context.Touch();
        }

        // ToList starts every scope request at once, but results are applied in Scopes order, so a
        // slow first scope holds back the display of later ones.
        var requests = Scopes.Select(scope => (scope, load: LoadGroupAsync(scope))).ToList();
        foreach (var (scope, load) in requests)
        {
            var result = await load;
            // A quiet reload keeps an existing list when its refresh fails, while a scope with no
            // list still gets its failure stored.
            if (quiet && result.Error is not null && Group(scope).Value is not null) continue;
            groups[scope] = result;
            Context.Touch();
        }
    }

    internal async System.Threading.Tasks.Task RetryAsync(AgentCatalogScope scope)
    {
        // Unlike LoadCatalogAsync, a retry replaces any existing list with Loading first.
        groups[scope] = Loadable<System.Collections.Generic.IReadOnlyList<AgentSummary>>.Loading;
        Context.Touch();
        groups[scope] = await LoadGroupAsync(scope);
        Context.Touch();
    }

    internal System.Collections.Generic.IReadOnlyList<AgentSummary> AllAgents
    {
        get
        {
            var all = new System.Collections.Generic.List<AgentSummary>();
            // Concatenates scopes in order. Idle, loading or failed scopes add nothing, and an
            // agent listed under two scopes appears twice.
            all.AddRange(Scopes.SelectMany(
                scope => Group(scope).Value ?? System.Array.Empty<AgentSummary>()));
            return new System.Collections.Generic.List<AgentSummary>(all);
        }
    }
    internal int AttentionCount => AllAgents.Count(CatalogRules.NeedsAttention);

    internal System.Collections.Generic.IReadOnlyList<AgentSummary> Shown(AgentCatalogScope scope)
    {
        var all = new System.Collections.Generic.List<AgentSummary>();
        var group = Group(scope);
        // Both the text query and the filter must match, and a scope without a list yields an
        // empty result.
        all.AddRange((group.Value ?? (System.Collections.Generic.IReadOnlyList<AgentSummary>)new System.Collections.Generic.List<AgentSummary>())
            .Where(item => CatalogRules.Matches(item, Query) && CatalogRules.Matches(item, Filter)));
        return new System.Collections.Generic.List<AgentSummary>(all);
    }

    internal System.Collections.Generic.IReadOnlyList<AgentCatalogScope> ShownScopes
    {
        get
        {
            var all = new System.Collections.Generic.List<AgentCatalogScope>();
            // A scope with an error stays listed even when nothing matches, so its failure remains
            // visible.
            all.AddRange(Scopes.Where(scope => Shown(scope).Count > 0 || Group(scope).Error is not null));
            return new System.Collections.Generic.List<AgentCatalogScope>(all);
        }
    }

    /// <summary>
    /// True before the first load starts and while any scope is pending.
    /// </summary>
    internal bool IsCatalogLoading => groups.Count == 0
        || Scopes.Any(scope => Group(scope).IsPending);

    /// <summary>
    /// True only when every scope has failed, and partial failures are reported per scope.
    /// </summary>
    internal bool HasCatalogFailed => Scopes.All(scope => Group(scope).Error is not null);

    internal void ResetFilters()
    {
        // Each assignment goes through its setter, so Touch runs twice.
        Query = "";
        Filter = CatalogFilter.All;
    }

    /// <summary>Stops the open agent screens before another one is shown.</summary>
    void CloseScreens()
    {
        // The screens are stopped before being cleared, so at most one screen model stays live.
        Home?.StopWatching();
        Settings?.Close();
        Home = null;
        Settings = null;
    }

    internal void LeaveThen(System.Action action)
    {
        // With settings open, the action runs only through the draft question, and otherwise it
        // runs at once.
        if (Settings is { } current) current.AskAboutDraft(DraftQuestion.Leave, action);
        else action();
    }

    internal void ShowCatalog()
    {
        CloseScreens();
        Route = AgentsRoute.Catalog;
        // The refresh is not awaited and is quiet, so returning to the catalog shows the current
        // lists immediately.
        _ = LoadCatalogAsync(quiet: true);
    }

    internal void OpenAgent(string id)
    {
        CloseScreens();
        // The home model is installed and routed before its load starts, and the load is not
        // awaited, so the model reports its own loading state.
        var model = new AgentHomeModel(Context, id);
        Home = model;
        Route = AgentsRoute.Home(id);
        _ = model.LoadAsync();
    }

    internal void OpenSettings(string id, SettingsTab tab = SettingsTab.Settings)
    {
        CloseScreens();
        var model = new AgentSettingsModel(Context, id, tab);
        Settings = model;
        Route = AgentsRoute.Settings(id);
        _ = model.LoadAsync();
    }

    /// <summary>
    /// Replaces any creation model already open.
    /// </summary>
    internal void StartCreating() => Creation = new CreateAgentModel(Context);

    void Created(Agent agent)
    {
        Creation = null;
        // Opening settings also closes any home or settings screen that was open.
        OpenSettings(agent.Id);
    }

    /// <summary>
    /// Sets the context directly and marks it loaded, so ActivateAsync skips the service reads.
    /// Groups are replaced wholesale, so passing none leaves groups empty and the next
    /// ActivateAsync loads the catalog.
    /// </summary>
    internal void Seed(
        AgentCapabilities capabilities,
        SessionUser user,
        FeatureAccess? featureAccess = null,
        System.Collections.Generic.IReadOnlyList<ModelOption>? models = null,
        System.Collections.Generic.IReadOnlyDictionary<AgentCatalogScope, Loadable<System.Collections.Generic.IReadOnlyList<AgentSummary>>>? groups = null)
    {
        Context.Capabilities = capabilities;
        Context.User = user;
        Context.FeatureAccess = featureAccess;
        Context.Models = models ?? System.Array.Empty<ModelOption>();
        this.groups.Clear();
        foreach (var (scope, group) in groups ?? new System.Collections.Generic.Dictionary<AgentCatalogScope, Loadable<System.Collections.Generic.IReadOnlyList<AgentSummary>>>())
            this.groups[scope] = group;
        isContextLoaded = true;
        Context.Touch();
    }

    /// <summary>
    /// Installs a ready-built model without closing the current screens or starting a load.
    /// </summary>
    internal void Present(AgentHomeModel home)
    {
        Home = home;
        Route = AgentsRoute.Home(home.AgentId);
    }

    internal void Present(AgentSettingsModel settings)
    {
        Settings = settings;
        Route = AgentsRoute.Settings(settings.AgentId);
    }

    public void Dispose()
    {
        // Screens are closed before Context is disposed.
        CloseScreens();
        Context.Dispose();
    }
}

/// <summary>
/// Text edits wait for a pause instead of asking the server on every keystroke.
/// A newer edit replaces the one still waiting.
/// </summary>
internal sealed class Debouncer
{
    /// <summary>
    /// Token source of the most recently scheduled action.
    /// </summary>
    System.Threading.CancellationTokenSource? pending;

    public void Schedule(
        System.TimeSpan delay,
        System.Func<System.TimeSpan, System.Threading.CancellationToken, System.Threading.Tasks.Task> sleep,
        System.Func<System.Threading.Tasks.Task> action)
    {
        // Cancels the previous wait, so when two edits arrive within the delay only the second
        // action runs.
        pending?.Cancel();
        var owned = pending = new System.Threading.CancellationTokenSource();
        _ = RunAsync(delay, sleep, action, owned.Token);
    }

    static async System.Threading.Tasks.Task RunAsync(
        System.TimeSpan delay,
        System.Func<System.TimeSpan, System.Threading.CancellationToken, System.Threading.Tasks.Task> sleep,
        System.Func<System.Threading.Tasks.Task> action,
        System.Threading.CancellationToken cancellation)
    {
        // Yielding lets Schedule return before the sleep starts, even if sleep completes
        // synchronously.
        await System.Threading.Tasks.Task.Yield();
        // Any exception from sleep, including cancellation, drops the action.
        try { await sleep(delay, cancellation); }
        catch (System.Exception) { return; }
        // Checked again because a sleep that ignores the token can finish normally after a cancel.
        if (cancellation.IsCancellationRequested) return;
        await action();
    }

    public void Cancel()
    {
        // Clearing pending leaves the next Schedule nothing to cancel.
        pending?.Cancel();
        pending = null;
    }
}
