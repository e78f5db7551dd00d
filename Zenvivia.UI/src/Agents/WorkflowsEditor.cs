using System.Text.Json.Nodes;

using Zenvivia.Core.Agents;

namespace Zenvivia.UI.Agents;

/// <summary>
/// Settings editor of the agent's workflows (spec/zenvivia/architecture/agents.md#панель-writing).
/// It loads the agent's bindings (GET /api/v1/agents/{id}/workflows), the catalog of scenarios
/// and the versions of each scenario itself; every state change notifies the root context.
/// The saved bindings, the catalog and the versions are kept as <see cref="Loadable{T}"/>.
/// Add/removal/reordering/pinning change a local draft; the number of bindings is limited to 20.
/// IsDirty is the difference between the draft and the saved bindings (structural, via
/// <see cref="JsonNode.DeepEquals"/> of the payloads); Reset drops the draft. Issue is set
/// after a failed save and cleared at the beginning of each change. If the editor is not dirty,
/// SaveAsync deliberately ignores the call.
/// </summary>
internal sealed class WorkflowsEditor
{
    private readonly AgentsContext root;
    private readonly string agentId;
    private readonly Dictionary<string, Loadable<IReadOnlyList<WorkflowVersion>>> versions;
    private Loadable<IReadOnlyList<WorkflowDraft>> bindings;
    private IReadOnlyList<WorkflowDraft>? draft;
    private Loadable<IReadOnlyList<WorkflowOption>> options;
    private WorkflowIssue? issue;
    private bool saving;

    /// <summary>
    /// The editor is created per panel-settings model with a frozen identifier of the agent —
    /// the context for GET/PUT /api/v1/agents/{id}/workflows.
    /// </summary>
    /// <param name="owner">The model of the settings panel, in the context of which the editor is created.</param>
    public WorkflowsEditor(AgentSettingsModel owner)
    {
        root = owner.Root;
        agentId = owner.AgentId;
        // Version states are cached per scenario for the editor's lifetime. Entries are only added
        // or overwritten.
        this.versions = new Dictionary<string, Loadable<IReadOnlyList<WorkflowVersion>>>();
    }

    /// <summary>
    /// State of the saved bindings; its value is <see cref="Saved"/>.
    /// </summary>
    public Loadable<IReadOnlyList<WorkflowDraft>> State
    {
        get => bindings;
        private set
        {
            bindings = value;
            root.Touch();
        }
    }

    /// <summary>
    /// Local draft; null — the editor is in sync with the saved.
    /// </summary>
    public IReadOnlyList<WorkflowDraft>? Draft
    {
        get => draft;
        private set
        {
            draft = value;
            root.Touch();
        }
    }

    /// <summary>
    /// Catalog of scenarios.
    /// </summary>
    public Loadable<IReadOnlyList<WorkflowOption>> Options
    {
        get => options;
        private set
        {
            options = value;
            root.Touch();
        }
    }

    /// <summary>
    /// Issue of the last save; reset to null by any subsequent change.
    /// </summary>
    public WorkflowIssue? Issue
    {
        get => issue;
        private set
        {
            issue = value;
            root.Touch();
        }
    }

    /// <summary>
    /// The PUT /api/v1/agents/{id}/workflows is in progress.
    /// </summary>
    public bool IsSaving
    {
        get => saving;
        private set

        {
            saving = value;
            root.Touch();
        }
    }

    /// <summary>
    /// The saved bindings in order; until loaded — an empty list.
    /// </summary>
    public IReadOnlyList<WorkflowDraft> Saved => bindings.Value ?? [];

    /// <summary>
    /// The draft, if present, otherwise the saved ones: all the commands simply operate with this list.
    /// </summary>
    public IReadOnlyList<WorkflowDraft> Items => draft ?? Saved;

    /// <summary>
    /// There are changes — the draft differs from the saved (structurally, by the payloads).
    /// </summary>
    public bool IsDirty => draft is not null &&
                             !JsonNode.DeepEquals(
                                 WorkflowDraftRules.Items(draft),
                                 WorkflowDraftRules.Items(Saved));

    /// <summary>
    /// The limit of the number of bindings has been reached — add the command is blocked.
    /// </summary>
    public bool IsFull => Items.Count >= AgentLimits.Workflows;

    /// <summary>
    /// The scenarios of the catalog to add — those that are not yet in the items.
    /// </summary>
    public IReadOnlyList<WorkflowOption> Unbound
    {
        get
        {
            // Ordinal comparison, the same comparison that == on strings uses in Add and Remove.
            var bound = Items.Select(item => item.ScenarioId).ToHashSet(StringComparer.Ordinal);

            // Before the catalog loads, or when it fails, nothing is offered.
            return [.. Options.Value?.Where(option => !bound.Contains(option.Id)) ?? []];
        }
    }

    /// <summary>
    /// State of the versions of the scenario; missing — <see cref="Loadable{T}.Idle"/>.
    /// </summary>
    public Loadable<IReadOnlyList<WorkflowVersion>> Versions(string scenarioId) =>
        versions.GetValueOrDefault(scenarioId, Loadable<IReadOnlyList<WorkflowVersion>>.Idle);

    /// <summary>
    /// The name of the scenario by its identifier among the saved bindings; otherwise null.
    /// </summary>
    /// <param name="scenarioId">Scenario identifier.</param>
    public string? NameOf(string scenarioId) =>
        Saved.FirstOrDefault(item => item.ScenarioId == scenarioId)?.Name;

    /// <summary>
    /// Converts the saved bindings into drafts.
    /// </summary>
    private static IReadOnlyList<WorkflowDraft> Drafts(IReadOnlyList<WorkflowBinding> bindings) =>
        [.. bindings.Select(WorkflowDraft.From)];

    /// <summary>
    /// Loads the scenarios of the agent. Loaded values are already being updated; Loading and
    /// The error is shown only when the data have not yet been received.
    /// </summary>
    /// <param name="force">Reload even loaded.</param>
    public async Task LoadAsync(bool force = false)
    {
        if (!force && State.Value is not null) return;

        // A reload of already loaded data keeps showing the old value instead of Loading.
        if (State.Value is null) State = Loadable<IReadOnlyList<WorkflowDraft>>.Loading;

        try
        {
            var result = await root.Services.Agents.WorkflowsAsync(agentId);

            State = Loadable<IReadOnlyList<WorkflowDraft>>.Loaded(Drafts(result));
        }
        catch (Exception)
        {
            // On a failed reload the previously loaded bindings stay in place; Failed is set only
            // when nothing was loaded.
            if (State.Value is null) State = Loadable<IReadOnlyList<WorkflowDraft>>.Failed("Не удалось загрузить воркфлоу агента.");
        }
    }

    /// <summary>
    /// Loads the catalog; on an error the catalog becomes failed.
    /// </summary>
    /// <param name="force">Reload even loaded.</param>
    public async Task LoadOptionsAsync(bool force = false)
    {
        if (!force && Options.Value is not null) return;

        // Unlike LoadAsync, every call here, forced ones included, puts the catalog into Loading
        // first.
        Options = Loadable<IReadOnlyList<WorkflowOption>>.Loading;

        try
        {
            var result = await root.Services.Agents.WorkflowOptionsAsync();

            Options = Loadable<IReadOnlyList<WorkflowOption>>.Loaded(result);
        }
        catch (Exception)
        {
            Options = Loadable<IReadOnlyList<WorkflowOption>>.Failed("Не удалось загрузить список воркфлоу.");
        }
    }

    /// <summary>
    /// Installs a new state of the version of the scenario with a notification of the interface.
    /// </summary>
    /// <param name="scenarioId">Scenario identifier.</param>
    /// <param name="value">New state.</param>
    private void SetVersions(string scenarioId, Loadable<IReadOnlyList<WorkflowVersion>> value)
    {
        versions[scenarioId] = value;

        root.Touch();
    }

    /// <summary>
    /// Loads the versions of the scenario once; while loading — Loading.
    /// </summary>
    /// <param name="scenarioId">Scenario identifier.</param>
    public async Task LoadVersionsAsync(string scenarioId)
    {
        // Prevents concurrent duplicate requests. A Failed state has no value and is not loading,
        // so a later call retries.
        if (Versions(scenarioId).Value is not null || Versions(scenarioId).IsLoading) return;

        SetVersions(scenarioId, Loadable<IReadOnlyList<WorkflowVersion>>.Loading);

        try
        {
            var result = await root.Services.Directory.WorkflowVersionsAsync(scenarioId);

            SetVersions(scenarioId, Loadable<IReadOnlyList<WorkflowVersion>>.Loaded(result));
        }
        catch (Exception)
        {
            SetVersions(scenarioId, Loadable<IReadOnlyList<WorkflowVersion>>.Failed("Не удалось загрузить версии"));
        }
    }

    /// <summary>
    /// Applies a transformation of the binding list: Issue is cleared first, then
    /// recipe(the current items) becomes the draft.
    /// </summary>
    /// <param name="recipe">Transformation over the list of items.</param>
    private void Update(Func<IReadOnlyList<WorkflowDraft>, IReadOnlyList<WorkflowDraft>> recipe)
    {
        // Any change dismisses the previous save error before the new draft is published.
        Issue = null;

        // A draft is set even when the recipe returns the list unchanged, such as a duplicate Add
        // or a full list. IsDirty stays false because the comparison is structural.
        Draft = recipe(Items);
    }

    /// <summary>
    /// It adds scenario to the end of the list: the first call in the draft — the draft is born from what
    /// <see cref="Saved"/>. Validation — the limit of 20; duplicates do not add.
    /// </summary>
    /// <param name="option">Добавляемый сценарий.</param>
    public void Add(WorkflowOption option) => Update(current =>

        current.Count >= AgentLimits.Workflows
        || current.Any(item => item.ScenarioId == option.Id)
            ? current
            : [.. current, WorkflowDraft.From(option)]);

    /// <summary>
    /// Removes the tie with the scenario.
    /// </summary>
    /// <param name="scenarioId">Identifier of the scenario.</param>
    public void Remove(string scenarioId) => Update(current =>

        [.. current.Where(item => item.ScenarioId != scenarioId)]);

    /// <summary>
    /// Moves a binding by one position.
    /// </summary>
    /// <param name="scenarioId">Identifier of the scenario.</param>
    /// <param name="direction">-1 — up, 1 — down.</param>
    public void Move(string scenarioId, int direction) => Update(current => WorkflowDraftRules.Move(current, scenarioId, direction));

    /// <summary>
    /// Transforms the binding of the specified scenario (one-way mode, version, release).
    /// </summary>
    /// <param name="scenarioId">Identifier of the scenario.</param>
    /// <param name="edit">Recipe.</param>
    public void Change(string scenarioId, Func<WorkflowDraft, WorkflowDraft> edit) => Update(current

        => [.. current.Select(item => item.ScenarioId == scenarioId ? edit(item) : item)]);

    /// <summary>
    /// Pins the binding to the version in the draft: the version number is taken from the loaded
    /// versions of the scenario; if it is unknown, the current number stays only for the same version.
    /// </summary>
    /// <param name="scenarioId">Identifier of the scenario.</param>
    /// <param name="versionId">Identifier of the version.</param>
    public void Pin(string scenarioId, string versionId)
    {
        // Null when the versions are not loaded, are still loading, failed, or do not contain this
        // id.
        var version = Versions(scenarioId).Value?.FirstOrDefault(version => version.Id == versionId)?.Version;

        Change(scenarioId, item =>
        {
            // The copy is required: Items may be the saved list itself. Assigning to the original
            // item would change Saved too, and IsDirty would then see no difference.
            return item with
            {
                // A number from the loaded versions wins. If it is unknown, the old number is kept
                // only when re-pinning the same version id; otherwise it is null. For example, pinning
                // id "b" over "a" with versions not loaded gives a null number.
                PinnedVersion = version ?? (versionId == item.PinnedVersionId ? item.PinnedVersion : null),
                PinnedVersionId = versionId,
            };
        });
    }

    /// <summary>
    /// An unsaved binding changes are dropped.
    /// </summary>
    public void Reset()
    {
        Draft = null;
        Issue = null;
    }

    /// <summary>
    /// PUT /api/v1/agents/{id}/workflows; on success the saved bindings are replaced with the
    /// server's answer and the draft is reset. On an error Issue gets the server's message (or a
    /// default text) and the scenario the server's index points to in the payload; the error is rethrown.
    /// </summary>
    public async Task SaveAsync()
    {
        // A clean editor makes no request and leaves Issue untouched.
        if (!IsDirty) return;

        // Taken before the await, because edits made while the request is in flight change Items.
        // The error index must still map to the list that was actually sent.
        var sent = Items;

        // Set before the try so that the finally always clears it, on success and on failure
        // alike.
        IsSaving = true;

        try
        {
            var saved = await root.Services.Agents.ReplaceWorkflowsAsync(agentId, WorkflowDraftRules.Items(sent));

            State = Loadable<IReadOnlyList<WorkflowDraft>>.Loaded(Drafts(saved));
            // Clearing the draft makes Items read the server's answer, which replaces what was
            // sent.
            Draft = null;
            Issue = null;
        }
        catch (Exception ex)
        {
            var refusal = ServerRefusal.From(ex);
            // Exceptions that are not a server refusal produce no agent issue, so the default text
            // is used and no scenario is addressed.
            var agentIssue = refusal is not null ? AgentErrors.Issue(refusal) : null;
            var index = agentIssue?.Index;

            // The server's index refers to the payload that was sent, so it is checked against the
            // snapshot, not the current items. With 3 items sent, index 2 addresses sent[2]; -1, 3
            // or a missing index leaves the issue unaddressed (null).
            var scenarioId = index is >= 0 and var at && at < sent.Count
                ? sent[at].ScenarioId : null;

            // An empty server message also falls back to the default text.
            Issue = new WorkflowIssue(agentIssue?.Message is { Length: > 0 } message
                ? message : "Не удалось сохранить воркфлоу агента.", scenarioId);

            // Rethrown after Issue is set, so the caller still observes the failure.
            throw;
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Initializes the state of the editor for tests and previews. If the parameters are missing,
    /// the empty catalog is applied and no versions are added.
    /// </summary>
    /// <param name="bindings">Saved bindings.</param>
    /// <param name="options">The catalog of the scenarios.</param>
    /// <param name="versions">Versions of scenario by their identifier.</param>
    public void Seed(
        IReadOnlyList<WorkflowBinding> bindings,
        IReadOnlyList<WorkflowOption>? options = null,
        IReadOnlyDictionary<string, IReadOnlyList<WorkflowVersion>>? versions = null)
    {
        State = Loadable<IReadOnlyList<WorkflowDraft>>.Loaded(Drafts(bindings));
        Options = Loadable<IReadOnlyList<WorkflowOption>>.Loaded(options ?? []);

        // Seeding adds or overwrites entries and never clears the versions already cached.
        foreach (var (scenarioId, loaded) in versions ?? new Dictionary<string, IReadOnlyList<WorkflowVersion>>())

            this.versions[scenarioId] = Loadable<IReadOnlyList<WorkflowVersion>>.Loaded(loaded);

        // The version entries bypass SetVersions, so one notification covers all of them.
        root.Touch();
    }
}

/// <summary>
/// Issue of the editor of the bindings after a failed save: Message — the text shown to the user,
/// ScenarioId — the affected scenario.
/// </summary>
/// <param name="Message">The message of the error.</param>
/// <param name="ScenarioId">Scenario identifier, null — a non-addressed error.</param>
internal sealed record WorkflowIssue(string Message, string? ScenarioId);
