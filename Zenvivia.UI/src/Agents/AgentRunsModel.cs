/*
 * Holds one agent's run history for the UI: the run list from the agents service, a cache of
 * per-run details keyed by run id, and the one run that is expanded. Every setter and detail write
 * calls root.Touch, so each change is signalled through the shared context. RefreshAsync is the
 * only list loader: RetryAsync wraps it with a retrying flag, and PollAsync repeats it every
 * PollInterval until cancelled. Toggle expands or collapses a run and, on expanding, starts
 * loading that run's detail.
 */
using Zenvivia.Core.Agents;

namespace Zenvivia.UI.Agents;

/// <summary>The per-agent run history: owned by <see cref="AgentSettingsModel"/>, which is
/// also the context the history needs (agent id, current configuration).</summary>
internal sealed class AgentRunsModel
{
    /// <summary>
    /// Delay that PollAsync waits between refreshes, 15 seconds.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);

    readonly AgentsContext root;
    readonly string agentId;
    /// <summary>
    /// Detail cache keyed by run id; entries are kept after a run is collapsed, so expanding it
    /// again reuses them.
    /// </summary>
    readonly Dictionary<string, Loadable<AgentRun>> details = new();

    public AgentRunsModel(AgentSettingsModel owner)
    {
        root = owner.Root;
        agentId = owner.AgentId;
    }

    public AgentsContext Root => root;

    Loadable<IReadOnlyList<AgentRun>> state;
    public Loadable<IReadOnlyList<AgentRun>> State
    {
        get => state;
        private set { state = value; root.Touch(); }
    }

    bool isStale;
    public bool IsStale
    {
        get => isStale;
        private set { isStale = value; root.Touch(); }
    }

    bool isRetrying;
    public bool IsRetrying
    {
        get => isRetrying;
        private set { isRetrying = value; root.Touch(); }
    }

    /// <summary>One run expanded at a time: its charge breakdown.</summary>
    string? expandedId;
    public string? ExpandedId
    {
        get => expandedId;
        private set { expandedId = value; root.Touch(); }
    }

    /// <summary>
    /// Views get an empty list, not null, before the first successful load or after it fails.
    /// </summary>
    public IReadOnlyList<AgentRun> List => State.Value ?? Array.Empty<AgentRun>();

    /// <summary>
    /// A run whose detail was never requested reads as Idle rather than missing.
    /// </summary>
    public Loadable<AgentRun> Detail(string runId) =>
        details.GetValueOrDefault(runId, Loadable<AgentRun>.Idle);

    /// <summary>
    /// Chat opens only for a run RunRules counts as the current user's and that has a thread; with
    /// no signed-in user, a null id is passed.
    /// </summary>
    public bool CanOpenChat(AgentRun run) => RunRules.IsOwn(run, root.User?.Id) && RunRules.HasThread(run);

    public async Task RefreshAsync()
    {
        // Loading is shown only until a list exists; later refreshes keep the current list on
        // screen while they run.
        if (State.Value == null) State = Loadable<IReadOnlyList<AgentRun>>.Loading;
        try
        {
            var loaded = await root.Services.Agents.RunsAsync(agentId);
            State = Loadable<IReadOnlyList<AgentRun>>.Loaded(loaded);
            IsStale = false;
        }
        catch (Exception)
        {
            // With no list yet, failure becomes a Failed state with a message; with a list shown,
            // the list stays and IsStale flags it instead, until the next successful refresh
            // clears it.
            if (State.Value == null)
                State = Loadable<IReadOnlyList<AgentRun>>.Failed(
                    "Не удалось загрузить историю запусков");
            else
                IsStale = true;
        }
    }

    public async Task RetryAsync()
    {
        IsRetrying = true;
        // finally resets the flag however RefreshAsync ends.
        try { await RefreshAsync(); }
        finally { IsRetrying = false; }
    }

    public async Task PollAsync(CancellationToken cancellation = default)
    {
        // Loads once at once, then once per PollInterval. Any exception from Sleep, cancellation
        // included, ends the loop quietly.
        await RefreshAsync();
        while (!cancellation.IsCancellationRequested)
        {
            try { await root.Sleep(PollInterval, cancellation); }
            catch (Exception) { break; }
            // Stops a refresh from starting if cancellation arrives during the sleep.
            if (cancellation.IsCancellationRequested) return;
            await RefreshAsync();
        }
    }

    public void Toggle(AgentRun run)
    {
        // Toggling the expanded run collapses it; toggling another replaces it, so at most one run
        // is expanded.
        ExpandedId = ExpandedId == run.Id ? null : run.Id;
        if (ExpandedId == run.Id) LoadDetailAsync(run);
    }

    void SetDetail(string runId, Loadable<AgentRun> value)
    {
        details[runId] = value;
        root.Touch();
    }

    public async Task LoadDetailAsync(AgentRun run)
    {
        // An entry that has a value or is loading is skipped, so repeated toggles send no
        // duplicate request; any other entry, Idle included, starts a request.
        if (Detail(run.Id).Value != null || Detail(run.Id).IsLoading) return;
        SetDetail(run.Id, Loadable<AgentRun>.Loading);
        try
        {
            var runId = run.Id;
            var loaded = await root.Services.Agents.RunAsync(agentId, run.Id);
            SetDetail(runId, Loadable<AgentRun>.Loaded(loaded));
        }
        catch (Exception)
        {
            SetDetail(run.Id, Loadable<AgentRun>.Failed("Не удалось загрузить расход."));
        }
    }

    /// <summary>Initial state for tests and previews.</summary>
    public void Seed(IReadOnlyList<AgentRun> runs, string? expanded = null,
                     IReadOnlyDictionary<string, AgentRun>? details = null)
    {
        State = Loadable<IReadOnlyList<AgentRun>>.Loaded(runs);
        ExpandedId = expanded;
        foreach (var pair in details ?? new Dictionary<string, AgentRun>())
            this.details[pair.Key] = Loadable<AgentRun>.Loaded(pair.Value);
        root.Touch();
    }
}
