/*
 * Holds the whole state of one agent's settings screen: the loaded agent detail, the editable
 * draft in Values, the catalogue lists, busy flags, per-field errors and the slug check verdict.
 * Every mutable property setter stores its value and then calls Root.Touch(). LoadAsync fetches
 * the agent and then starts the project, workflow and current-tab loads together; Select later
 * loads each section's lists only when it is first opened. Edits flow through the Values setter
 * into ValuesChanged, which clears stale field errors and schedules a debounced slug check.
 * SaveAsync sends the main patch first, then the Workflows draft, then the Access draft, and
 * navigation away waits in pendingLeave behind AskAboutDraft.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Zenvivia.Core.Agents;

namespace Zenvivia.UI.Agents;

/// <summary>One agent's settings pane — a pure, seedable mirror of <c>AgentSettingsPane</c>.</summary>
internal sealed class AgentSettingsModel
{
    /// <summary>
    /// Delay handed to slugDebouncer.Schedule in CheckSlug, with Root.Sleep doing the waiting,
    /// before the slug check request runs.
    /// </summary>
    public static readonly TimeSpan SlugDelay = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Cancelled when the slug goes back to empty or to the stored slug, and by ResetDraft and
    /// Close.
    /// </summary>
    readonly Debouncer slugDebouncer = new();
    /// <summary>
    /// Navigation captured by AskAboutDraft while the unsaved-changes sheet is open; CancelLeave
    /// clears it, and DiscardAndLeave or SaveAndLeaveAsync run it.
    /// </summary>
    Action? pendingLeave;

    /// <summary>
    /// Each sub-editor is built with a reference to this model, and the tab defaults to Settings.
    /// </summary>
    public AgentSettingsModel(AgentsContext root, string agentId, SettingsTab tab = SettingsTab.Settings)
    {
        Root = root;
        AgentId = agentId;
        Tab = tab;
        Workflows = new WorkflowsEditor(this);
        Access = new AccessEditor(this);
        Triggers = new AgentTriggersModel(this);
        Runs = new AgentRunsModel(this);
    }

    public AgentsContext Root { get; }

    public string AgentId { get; }

    public WorkflowsEditor Workflows { get; }

    public AccessEditor Access { get; }

    public AgentTriggersModel Triggers { get; }

    public AgentRunsModel Runs { get; }

    /// <summary>
    /// Starts as Loading, so Detail and Agent stay null until LoadAsync, ReloadDetailAsync or Seed
    /// supplies a detail.
    /// </summary>
    public Loadable<AgentDetail> State { get; private set { field = value; Root.Touch(); } } = Loadable<AgentDetail>.Loading;

    public SettingsTab Tab { get; private set { field = value; Root.Touch(); } }

    public SettingsSection Section { get; private set { field = value; Root.Touch(); } }

    /// <summary>
    /// The setter stores the new draft before calling ValuesChanged, because ValuesChanged reads
    /// Values as the new draft and compares it with the old one it is given.
    /// </summary>
    public AgentFormValues Values
    {
        get;
        set
        {
            var old = field;
            field = value;
            ValuesChanged(old);
            Root.Touch();
        }
    } = new();

    public string? FormError { get; private set { field = value; Root.Touch(); } }

    /// <summary>
    /// Idle means no check is pending or needed; CheckSlug moves it to Checking and then to the
    /// server's verdict or Failed.
    /// </summary>
    public SlugCheckState SlugState { get; private set { field = value; Root.Touch(); } } = SlugCheckState.Idle;

    public bool IsSaving { get; private set { field = value; Root.Touch(); } }

    public bool IsToggling { get; private set { field = value; Root.Touch(); } }

    public bool IsCopying { get; private set { field = value; Root.Touch(); } }

    public bool IsDeleting { get; private set { field = value; Root.Touch(); } }

    /// <summary>
    /// Unlike the other state, the sheet can be set from outside; the unsaved-changes flow and
    /// DeleteAgentAsync also set and clear it.
    /// </summary>
    public SettingsSheet? Sheet { get; set { field = value; Root.Touch(); } }

    public Loadable<IReadOnlyList<ProjectOption>> Projects { get; private set { field = value; Root.Touch(); } }
        = Loadable<IReadOnlyList<ProjectOption>>.Loading;

    public Loadable<IReadOnlyList<Toolset>> Toolsets { get; private set { field = value; Root.Touch(); } }
        = Loadable<IReadOnlyList<Toolset>>.Loading;

    public Loadable<IReadOnlyList<AgentSkill>> Skills { get; private set { field = value; Root.Touch(); } }
        = Loadable<IReadOnlyList<AgentSkill>>.Loading;

    public Loadable<IReadOnlyList<PluginOption>> Plugins { get; private set { field = value; Root.Touch(); } }
        = Loadable<IReadOnlyList<PluginOption>>.Loading;

    /// <summary>
    /// A plain list rather than a Loadable, because a failed fetch simply leaves it empty.
    /// </summary>
    public IReadOnlyList<AccountPlugin> AccountPlugins { get; private set { field = value; Root.Touch(); } } = [];

    public Loadable<IReadOnlyList<IntegrationOption>> IntegrationOptions { get; private set { field = value; Root.Touch(); } }
        = Loadable<IReadOnlyList<IntegrationOption>>.Loading;

    public IReadOnlyList<AccountIntegration> AccountIntegrations { get; private set { field = value; Root.Touch(); } } = [];

    public AgentDetail? Detail => State.Value;

    public Agent? Agent => Detail?.Agent;

    /// <summary>
    /// Platform admins get only the Settings tab; everyone else gets every SettingsTab value in
    /// declaration order. Select(SettingsTab) uses this list as its gate.
    /// </summary>
    public IReadOnlyList<SettingsTab> Tabs =>
        Root.IsPlatformAdmin
            ? [SettingsTab.Settings] // administration admins don't own agents
            : Enum.GetValues<SettingsTab>();

    /// <summary>
    /// False while no agent is loaded.
    /// </summary>
    public bool ExactLists => Agent?.HasExactLists ?? false;

    /// <summary>
    /// False until a detail is loaded; after that the viewer decides from the agent.
    /// </summary>
    public bool CanDelete => Detail is { } d && d.Viewer.CanDelete(d.Agent);

    public bool CanCopy => Detail is { } d && Root.CanCreateAgents && !Root.IsPlatformAdmin && d.Viewer.CanCopy(d.Agent);

    public bool CanDisableMasking => Root.CanDisableMasking;

    public IReadOnlyList<ModelOption> Models => Root.Models;

    /// <summary>
    /// True when the capabilities grant gateway keys or when the viewer is not foreign. With no
    /// detail loaded, IsForeign != true is true, so the result is true: null capabilities and a
    /// null detail give false || true.
    /// </summary>
    public bool ApiKeysAllowed => (Root.Capabilities?.ApiGatewayKeys ?? false) || Detail?.Viewer.IsForeign != true;

    /// <summary>Loads the agent; an agent the viewer can't edit bounces back to preview before anything is fetched.</summary>
    public async Task LoadAsync()
    {
        // Only a first load shows Loading, so a reload keeps the current detail on screen while
        // the request runs.
        if (State.Value == null)
        {
            State = Loadable<AgentDetail>.Loading;
        }

        try
        {
            var detail = await Root.Services.Agents.AgentAsync(AgentId);
            // A viewer without edit rights is sent to the agent view and the method returns before
            // any catalogue load starts.
            if (!detail.Viewer.CanEditAgent)
            {
                Root.OpenAgent(AgentId);
                return;
            }

            Apply(detail);
        }
        catch (Exception)
        {
            // A failure becomes visible only when nothing was shown before; otherwise the last
            // detail stays. The return also skips every follow-up load.
            if (State.Value == null)
            {
                State = Loadable<AgentDetail>.Failed("Агент недоступен");
            }

            return;
        }

        // The three tasks are started without awaiting so they run together, and they are awaited
        // only after the optional integration load below.
        var projects = LoadProjectsAsync();
        var workflow = Workflows.LoadAsync();
        var data = LoadTabDataAsync();

        // An agent granted MCP tools needs the gateways before the editor can render its rows.
        if (Agent?.Toolsets.Any(ToolAccessRules.IsMcp) == true)
        {
            await LoadIntegrationsAsync();
        }

        await projects;
        await workflow;
        await data;
    }

    /// <summary>Shows a freshly read agent, keeping an unsaved draft in place.</summary>
    void Apply(AgentDetail detail)
    {
        // A background refresh must not wipe an unsaved draft.
        var hasUnsavedWork = State.Value is { } current &&
            AgentFormRules.Patch(current.Agent, Values).Count > 0;
        // State is replaced even when the draft is kept, so Patch then compares that draft with
        // the newly read agent. If the user changed Name from "A" to "B" and the refresh still
        // says "A", the patch has one entry and the draft stays.
        State = Loadable<AgentDetail>.Loaded(detail);
        if (!hasUnsavedWork)
        {
            // Resetting Values goes through the setter, so ValuesChanged also clears field errors
            // for fields that changed and re-checks the slug.
            Values = new AgentFormValues(detail.Agent);
        }
    }

    /// <summary>Re-reads the agent, leaving the draft alone.</summary>
    public async Task ReloadDetailAsync()
    {
        try
        {
            // Unlike LoadAsync, the viewer's edit right is not checked again here.
            Apply(await Root.Services.Agents.AgentAsync(AgentId));
        }
        catch (Exception)
        {
            // A failed background refresh never disturbs the draft being edited.
        }
    }

    async Task LoadProjectsAsync()
    {
        // Once a list has been loaded it is never fetched again by this model; a state without a
        // value is fetched again on the next call.
        if (Projects.Value != null)
        {
            return;
        }

        Projects = Loadable<IReadOnlyList<ProjectOption>>.Loading;
        try
        {
            Projects = Loadable<IReadOnlyList<ProjectOption>>.Loaded(await Root.Services.Directory.ProjectsAsync());
        }
        catch (Exception)
        {
            Projects = Loadable<IReadOnlyList<ProjectOption>>.Failed("Не удалось загрузить проекты");
        }
    }

    /// <summary>
    /// Same once-only pattern as LoadProjectsAsync, for the skill catalogue.
    /// </summary>
    public async Task LoadSkillsAsync()
    {
        if (Skills.Value != null)
        {
            return;
        }

        Skills = Loadable<IReadOnlyList<AgentSkill>>.Loading;
        try
        {
            Skills = Loadable<IReadOnlyList<AgentSkill>>.Loaded(await Root.Services.Agents.SkillsAsync());
        }
        catch (Exception)
        {
            Skills = Loadable<IReadOnlyList<AgentSkill>>.Failed("Не удалось загрузить скиллы.");
        }
    }

    public async Task LoadPluginsAsync()
    {
        // When plugins are not allowed, Plugins stays in Loading and AccountPlugins stays empty,
        // because nothing here ever sets them.
        if (!Root.ArePluginsAllowed || Plugins.Value != null)
        {
            return;
        }

        Plugins = Loadable<IReadOnlyList<PluginOption>>.Loading;
        try
        {
            Plugins = Loadable<IReadOnlyList<PluginOption>>.Loaded(await Root.Services.Agents.PluginsAsync());
        }
        catch (Exception)
        {
            Plugins = Loadable<IReadOnlyList<PluginOption>>.Failed("Не удалось загрузить плагины.");
        }

        // Availability is editor guidance; the catalogue above already decides what can pick.
        try
        {
            // Account plugins are fetched even if the catalogue request failed, and any failure
            // leaves an empty list.
            AccountPlugins = await Root.Services.Directory.AccountPluginsAsync();
        }
        catch (Exception)
        {
            AccountPlugins = [];
        }
    }

    public async Task LoadToolsetsAsync()
    {
        if (Toolsets.Value != null)
        {
            return;
        }

        Toolsets = Loadable<IReadOnlyList<Toolset>>.Loading;
        try
        {
            Toolsets = Loadable<IReadOnlyList<Toolset>>.Loaded(await Root.Services.Agents.ToolsetsAsync());
        }
        catch (Exception)
        {
            Toolsets = Loadable<IReadOnlyList<Toolset>>.Failed("Не удалось загрузить возможности.");
        }
    }

    /// <summary>
    /// Loads the editable integrations. A failed refresh keeps the last loaded list rather than
    /// erasing catalogue state the viewer can still read — and never raises.
    /// </summary>
    public async Task LoadIntegrationsAsync(bool force = false)
    {
        // force bypasses the once-only check; LoadSectionDataAsync passes true when the Tools
        // section opens.
        if (!force && IntegrationOptions.Value != null)
        {
            return;
        }

        // A forced refresh of an already loaded list does not switch back to Loading, so the rows
        // stay visible while the request runs.
        if (IntegrationOptions.Value == null)
        {
            IntegrationOptions = Loadable<IReadOnlyList<IntegrationOption>>.Loading;
        }

        try
        {
            IntegrationOptions = Loadable<IReadOnlyList<IntegrationOption>>.Loaded(await Root.Services.Agents.IntegrationsAsync());
        }
        catch (Exception)
        {
            // A failed forced refresh keeps the previous list; Failed is shown only when no list
            // was ever loaded.
            if (IntegrationOptions.Value == null)
            {
                IntegrationOptions = Loadable<IReadOnlyList<IntegrationOption>>.Failed("Не удалось загрузить подключения.");
            }
        }

        // Availability, like the plugin row's, is only corroboration.
        try
        {
            AccountIntegrations = await Root.Services.Directory.AccountIntegrationsAsync();
        }
        catch (Exception)
        {
            AccountIntegrations = [];
        }
    }

    /// <summary>
    /// Maps the current section to the catalogues it needs. Every loader called here returns early
    /// once its data is present, except the forced integration refresh.
    /// </summary>
    async Task LoadSectionDataAsync()
    {
        switch (Section)
        {
            case SettingsSection.Main:
                await LoadProjectsAsync();
                break;
            case SettingsSection.Skills:
                await LoadSkillsAsync();
                break;
            case SettingsSection.Plugins:
                // The Plugins section also loads skills, because PluginChoices is built from
                // plugins, account plugins and skills together.
                await Task.WhenAll(LoadSkillsAsync(), LoadPluginsAsync());
                break;
            case SettingsSection.Tools:
            case SettingsSection.Integrations:
                // The Tools section refreshes integrations every time it opens, while the
                // Integrations section reuses a list already loaded.
                await Task.WhenAll(LoadToolsetsAsync(), LoadIntegrationsAsync(force: Section == SettingsSection.Tools));
                break;
            case SettingsSection.Workflows:
                await Task.WhenAll(Workflows.LoadAsync(), Workflows.LoadOptionsAsync());
                break;
            // Access and any other section value fall through to here.
            default: // Access
                await Task.WhenAll(Access.LoadAsync(), Access.LoadVersionsAsync());
                break;
        }
    }

    /// <summary>
    /// The Triggers tab loads trigger data, the Settings tab loads the current section, and any
    /// other tab loads nothing here.
    /// </summary>
    async Task LoadTabDataAsync()
    {
        switch (Tab)
        {
            case SettingsTab.Settings:
                await LoadSectionDataAsync();
                break;
            case SettingsTab.Triggers:
                await Triggers.LoadAsync();
                break;
        }
    }

    /// <summary>
    /// Selecting the current tab or a tab missing from Tabs does nothing.
    /// </summary>
    public void Select(SettingsTab tab)
    {
        // Administration admins don't own agents, so the lifecycle tabs stay out of reach.
        if (!Tabs.Contains(tab) || tab == Tab)
        {
            return;
        }

        Tab = tab;
        // The load is started without awaiting; its results arrive later through the property
        // setters.
        LoadTabDataAsync();
    }

    public void Select(SettingsSection section)
    {
        // Re-selecting the open section does not reload it.
        if (section == Section)
        {
            return;
        }

        Section = section;
        // Started without awaiting, like the tab load in Select(SettingsTab).
        LoadSectionDataAsync();
    }

    /// <summary>Any edit clears that field's inline problem and re-checks the slug if it moved.</summary>
    void ValuesChanged(AgentFormValues old)
    {
        var values = Values;
        // If the new draft equals the old one, no field error is cleared and no slug check starts.
        if (old == values)
        {
            return;
        }

        // Each pair marks whether one field moved; list-valued fields are compared with Equals. A
        // change to Toolsets clears the error filed under AgentField.Access.
        foreach (var (changed, field) in new (bool, AgentField)[]
        {
            (old.Name != values.Name, AgentField.Name),
            (old.Slug != values.Slug, AgentField.Slug),
            (old.Description != values.Description, AgentField.Description),
            (old.Icon != values.Icon, AgentField.Icon),
            (!Equals(old.Starters, values.Starters), AgentField.Starters),
            (old.Brief != values.Brief, AgentField.Brief),
            (old.ModelId != values.ModelId, AgentField.Model),
            (old.Notes != values.Notes, AgentField.Notes),
            (!Equals(old.SkillIds, values.SkillIds), AgentField.Skills),
            (!Equals(old.PluginIds, values.PluginIds), AgentField.Plugins),
            (!Equals(old.Integrations, values.Integrations), AgentField.Integrations),
            (!Equals(old.Toolsets, values.Toolsets), AgentField.Access),
            (old.ProjectId != values.ProjectId, AgentField.Project),
            (old.MaskingEnabled != values.MaskingEnabled, AgentField.Masking),
            (old.WorkflowMode != values.WorkflowMode, AgentField.WorkflowMode),
        })
        {
            if (changed)
            {
                // Only the errors of fields that changed are dropped, so a server error on another
                // field stays visible.
                fieldErrors.Remove(field);
            }
        }

        // The slug check runs only when the slug text itself changed.
        if (old.Slug != values.Slug)
        {
            CheckSlug();
        }
    }

    void CheckSlug()
    {
        // Both the candidate and the stored slug are normalized before they are compared.
        var candidate = AgentFormRules.NormalizedSlug(Values.Slug);
        // An empty candidate, or one that matches the stored slug after normalizing, needs no
        // check. If the stored slug is "sales" and the user types "sales" back, any pending check
        // is cancelled and the state returns to Idle without a request.
        if (candidate.Length == 0 || candidate == AgentFormRules.NormalizedSlug(Agent?.Slug ?? ""))
        {
            slugDebouncer.Cancel();
            SlugState = SlugCheckState.Idle;
            return;
        }

        // Checking is shown at once, before the delay passes, so CanSave and SlugError treat the
        // slug as undecided while the user types.
        SlugState = SlugCheckState.Checking;
        slugDebouncer.Schedule(SlugDelay, Root.Sleep, async () =>
        {
            // Stays null when the request throws, and a null result becomes SlugCheckState.Failed
            // below.
            SlugCheck? result = null;
            try
            {
                result = await Root.Services.Agents.SlugCheckAsync(candidate, name: null, AgentId);
            }
            catch (Exception)
            {
                // An unreachable checker is not a verdict.
            }

            // The answer only judges the name it was asked about — typing on must not let a
            // stale reply overwrite the check for the name now on screen.
            if (AgentFormRules.NormalizedSlug(Values.Slug) != candidate)
            {
                return;
            }

            // From turns the server's answer into the shown state; SlugIssue reads a refusal from
            // it.
            SlugState = result == null ? SlugCheckState.Failed : SlugCheckState.From(result);
        });
    }

    /// <summary>A refused name blocks saving on the Основное tab like any other unsaved problem.</summary>
    public AgentIssue? SlugIssue
    {
        get
        {
            // An empty slug is a problem only when the agent already has one; an agent that never
            // had a slug may leave it empty.
            if (AgentFormRules.NormalizedSlug(Values.Slug).Length == 0)
            {
                return string.IsNullOrEmpty(Agent?.Slug)
                    ? null
                    : new AgentIssue(AgentField.Slug, "Укажите кодовое имя на вкладке «Основное».");
            }

            // Otherwise the only slug issue is a refusal carried by the latest check state.
            return SlugState.Refusal is { } refusal ? new AgentIssue(AgentField.Slug, refusal) : null;
        }
    }

    public string? SlugError
    {
        get
        {
            // A slug issue wins. Otherwise a server-set field error shows, except while the check
            // is Unavailable or Checking, when nothing shows.
            return SlugIssue?.Message ?? (SlugState.Kind is SlugCheckKind.Unavailable or SlugCheckKind.Checking
                ? null
                : Error(AgentField.Slug));
        }
    }

    /// <summary>
    /// Empty until an agent is loaded; integration options are passed as an empty list until they
    /// arrive.
    /// </summary>
    public JsonObject Patch => Agent is { } agent
        ? AgentFormRules.Patch(agent, Values, IntegrationOptions.Value ?? [])
        : [];

    /// <summary>
    /// A draft counts as dirty when the main patch or either sub-editor has unsaved work.
    /// </summary>
    public bool IsDirty => Patch.Count > 0 || Workflows.IsDirty || Access.IsDirty;

    public AgentIssue? ValidationIssue => AgentFormRules.ValidationIssue(Values) ?? SlugIssue;

    /// <summary>
    /// An Unavailable slug state blocks saving even though it is not a ValidationIssue, and so does
    /// a save already running.
    /// </summary>
    public bool CanSave => IsDirty && ValidationIssue == null && SlugState.Kind != SlugCheckKind.Unavailable && !IsSaving;

    /// <summary>The inline problem under a field, per field and server patch.</summary>
    public string? Error(AgentField field) => fieldErrors.GetValueOrDefault(field);

    /// <summary>
    /// Sets one field's message and leaves the others in place.
    /// </summary>
    public void SetFieldError(AgentField field, string message)
    {
        fieldErrors[field] = message;
        Root.Touch();
    }

    /// <summary>
    /// Replaces the whole map, which SaveAsync uses to clear it and Report uses to keep a single
    /// error.
    /// </summary>
    void SetFieldErrors(Dictionary<AgentField, string> errors)
    {
        fieldErrors = errors;
        Root.Touch();
    }

    /// <summary>
    /// Keyed by field; Error reads it, ValuesChanged removes entries as fields change, and
    /// SetFieldError, SetFieldErrors and SeedErrors write it.
    /// </summary>
    Dictionary<AgentField, string> fieldErrors = [];

    /// <summary>
    /// Saves the changed fields, switching to the panel holding a failure's problem.
    /// </summary>
    public async Task<bool> SaveAsync()
    {
        // A save already running, or no loaded agent, returns false without doing anything.
        if (IsSaving || Agent is not { } agent)
        {
            return false;
        }

        if (ValidationIssue is { } issue)
        {
            // A slug issue is shown inline by SlugError, so it is not repeated as a form error.
            FormError = issue.Field == AgentField.Slug ? null : issue.Message;
            if (issue.Field is { } field)
            {
                // Switches to the panel holding the field, so the user sees the problem there.
                Section = SettingsSections.Section(field);
            }

            Root.Notify(issue.Message, AgentTone.Danger);
            return false;
        }

        // Set before the first await, so a second SaveAsync and AskAboutDraft, CancelLeave and
        // DiscardAndLeave all return early while this save is in flight.
        IsSaving = true;
        try
        {
            FormError = null;
            // Errors from the previous attempt are cleared before the new request.
            SetFieldErrors([]);

            try
            {
                var patch = Patch;
                // An empty patch skips the update request, but the workflow and access drafts are
                // still saved.
                if (patch.Count > 0)
                {
                    var updated = await Root.Services.Agents.UpdateAsync(agent.Id, patch);
                    if (State.Value is { } detail)
                    {
                        // Only the agent inside the detail is replaced; the rest of the detail is
                        // kept.
                        State = Loadable<AgentDetail>.Loaded(detail with { Agent = updated });
                    }

                    // Rebuilding the draft from the server's answer empties Patch, so if a later
                    // step fails the general settings still count as saved.
                    Values = new AgentFormValues(updated);
                }
            }
            catch (Exception error)
            {
                // Report always returns false; here SaveAsync returns false and the sub-editor
                // saves are not attempted.
                Report(error, "Не удалось сохранить настройки");
                return false;
            }

            // Each draft makes its own request, so one failing names itself without
            // pretending the rest (or the general settings) didn't save.
            try
            {
                await Workflows.SaveAsync();
            }
            catch (Exception)
            {
                // A workflow failure opens the Workflows section and stops before the access draft
                // is saved.
                Section = SettingsSection.Workflows;
                Root.Notify(Workflows.Issue?.Message ?? "Не удалось сохранить воркфлоу агента.", AgentTone.Danger);
                return false;
            }

            try
            {
                await Access.SaveAsync();
            }
            catch (Exception)
            {
                Section = SettingsSection.Access;
                Root.Notify(Access.Issue?.Message ?? "Не удалось сохранить доступ к агенту.", AgentTone.Danger);
                return false;
            }

            // Success is announced only after all three saves have finished.
            Root.Notify("Настройки агента сохранены", AgentTone.Success);
            return true;
        }
        finally
        {
            // Runs on every path, including the early returns inside the try block.
            IsSaving = false;
        }
    }

    bool Report(Exception error, string fallback)
    {
        // A recognised server refusal becomes an issue; its message is used when it is non-empty,
        // otherwise AgentFormat.Message builds one from the exception and the fallback.
        var issue = ServerRefusal.From(error) is { } refusal ? AgentErrors.Issue(refusal) : null;
        var message = issue?.Message is { Length: > 0 } m ? m : AgentFormat.Message(error, fallback);

        if (issue?.Field is { } field)
        {
            // The field error map is replaced by this single entry, and the user is sent to the
            // section that holds the field.
            SetFieldErrors(new Dictionary<AgentField, string> { [field] = message });
            Section = SettingsSections.Section(field);
            FormError = null;
            // The section holding the problem may not have been loaded yet.
            LoadSectionDataAsync();
        }
        else
        {
            // A refusal tied to no field is shown as a form-level error instead.
            FormError = message;
        }

        Root.Notify(message, AgentTone.Danger);
        return false;
    }

    public void ResetDraft()
    {
        // Resetting Values to the stored agent runs ValuesChanged, which clears the errors of
        // fields that changed and re-checks the slug against the stored one.
        if (Agent is { } agent)
        {
            Values = new AgentFormValues(agent);
        }

        Workflows.Reset();
        Access.Reset();
        SetFieldErrors([]);
        FormError = null;
        // Any pending slug check is cancelled and the state is forced back to Idle, whatever
        // ValuesChanged did.
        slugDebouncer.Cancel();
        SlugState = SlugCheckState.Idle;
    }

    /// <summary>
    /// Asks before letting work go. "Leave" stops being a choice the moment a save begins, so a
    /// slow save can never silently discard either the edit or its result.
    /// </summary>
    public void AskAboutDraft(DraftQuestion question, Action proceed)
    {
        // While saving, the request is dropped rather than queued, so proceed never runs.
        if (IsSaving)
        {
            return;
        }

        // With no unsaved work, the action runs at once and no sheet is shown.
        if (!IsDirty)
        {
            proceed();
            return;
        }

        // Replaces any earlier pending action, so only the latest request to leave is kept.
        pendingLeave = proceed;
        Sheet = new SettingsSheet(SettingsSheetKind.Unsaved, question);
    }

    /// <summary>"Keep editing" keeps the draft and drops the pending question.</summary>
    public void CancelLeave()
    {
        // Ignored during a save, so the sheet stays open until the save ends.
        if (IsSaving)
        {
            return;
        }

        pendingLeave = null;
        Sheet = null;
    }

    public void DiscardAndLeave()
    {
        if (IsSaving)
        {
            return;
        }

        // The action is read before CancelLeave clears it, and it runs only after the draft has
        // been reset and the sheet closed.
        var proceed = pendingLeave;
        ResetDraft();
        CancelLeave();
        proceed?.Invoke();
    }

    /// <summary>Saves and then goes on to what was asked for — and stays here if the save fails.</summary>
    public async Task SaveAndLeaveAsync()
    {
        // Captured before the await, because CancelLeave would clear it. A failed save, or a save
        // already running (SaveAsync then returns false), keeps the sheet and the pending action.
        var proceed = pendingLeave;
        if (!await SaveAsync())
        {
            return;
        }

        CancelLeave();
        proceed?.Invoke();
    }

    /// <summary>
    /// Going back to the agent view passes through the unsaved-draft question first.
    /// </summary>
    public void Back() => AskAboutDraft(DraftQuestion.Leave, () => Root.OpenAgent(AgentId));

    /// <summary>
    /// Opening a chat passes through the same question before leaving.
    /// </summary>
    public void OpenChat(string chatId) => AskAboutDraft(DraftQuestion.Leave, () => Root.OnOpenExistingChat(chatId));

    public async Task SetEnabledAsync(bool enabled)
    {
        // Ignored while a toggle is running or before a detail is loaded.
        if (IsToggling || State.Value == null)
        {
            return;
        }

        IsToggling = true;
        try
        {
            // Only the enabled flag is sent, directly and not through the draft, so it never shows
            // up in Patch.
            var patch = new JsonObject { ["enabled"] = enabled };
            var updated = await Root.Services.Agents.UpdateAsync(AgentId, patch);
            if (State.Value is { } detail)
            {
                // Only Enabled is copied into the stored agent, so other server-side values do not
                // reach the detail and the draft stays as it was.
                State = Loadable<AgentDetail>.Loaded(
                    detail with { Agent = detail.Agent with { Enabled = updated.Enabled } });
            }
        }
        catch (Exception)
        {
            Root.Notify("Не удалось изменить состояние агента", AgentTone.Danger);
        }
        finally
        {
            IsToggling = false;
        }
    }

    /// <summary>
    /// The copy starts only after the draft question is settled; its task is not awaited.
    /// </summary>
    public void CopyAgent() => AskAboutDraft(DraftQuestion.Leave, () => _ = DuplicateAsync());

    async Task DuplicateAsync()
    {
        // A copy already running makes further calls do nothing.
        if (IsCopying)
        {
            return;
        }

        IsCopying = true;
        try
        {
            await Root.DuplicateAsync(AgentId);
        }
        finally
        {
            IsCopying = false;
        }
    }

    /// <summary>
    /// There is no confirmation here; the method deletes at once and, on success, closes the sheet
    /// and returns to the catalogue.
    /// </summary>
    public async Task DeleteAgentAsync()
    {
        if (IsDeleting)
        {
            return;
        }

        IsDeleting = true;
        try
        {
            await Root.Services.Agents.DeleteAsync(AgentId);
            Sheet = null;
            Root.Notify("Агент удалён", AgentTone.Success);
            Root.ShowCatalog();
        }
        catch (Exception)
        {
            // On failure the sheet stays as it was and the user remains on this screen.
            Root.Notify("Не удалось удалить агента", AgentTone.Danger);
        }
        finally
        {
            IsDeleting = false;
        }
    }

    /// <summary>
    /// Cancels a pending slug check and stops the trigger form, if there is one.
    /// </summary>
    public void Close()
    {
        slugDebouncer.Cancel();
        Triggers.Form?.Stop();
    }

    /// <summary>The deep link named an agent that's gone — back to the catalogue.</summary>
    public void AgentBecameUnavailable() => Root.ShowCatalog();

    // ---- the capability and integration editors ----

    SkillAccess SkillAccess => SkillAccessRules.Resolve(Values.SkillIds, Values.PluginIds,
        [.. Skills.Value?.Select(skill => skill.Id) ?? []],
        [.. Plugins.Value?.Select(plugin => plugin.Id) ?? []],
        ExactLists);

    /// <summary>Skills the viewer owns — builtins are configured as a profile component, not toggled.</summary>
    public IReadOnlyList<AgentSkill> OwnSkills =>
        Skills.Value?.Where(skill => SkillAccessRules.PluginName(skill.Id) == null).ToList() ?? [];

    /// <summary>
    /// Empty when plugins are not allowed on the platform; otherwise it combines the plugin
    /// catalogue, account plugins and skills.
    /// </summary>
    public IReadOnlyList<PluginChoice> PluginChoices => Root.ArePluginsAllowed
        ? SkillAccessRules.PluginChoices(Plugins.Value ?? [], AccountPlugins, Skills.Value ?? [])
        : [];

    /// <summary>The platform switch the new-agent entry point checks before collecting a plugin id.</summary>
    public bool ArePluginsAllowed => Root.ArePluginsAllowed;

    /// <summary>
    /// Reads the resolved SkillAccess, which Resolve builds from the draft ids, the loaded
    /// catalogues and ExactLists, rather than reading Values.SkillIds directly.
    /// </summary>
    public bool IsSkillEnabled(string id) => SkillAccess.SkillIds.Contains(id);

    /// <summary>A skill is editable when the result stays valid — an emptied exact list is refused.</summary>
    public bool CanToggleSkill(string id) =>
        SkillAccessRules.ToggleSkill(SkillAccess, id, !IsSkillEnabled(id), ExactLists) != null;

    /// <summary>A toggle the rules refuse leaves the skills as they are, matching CanToggleSkill.</summary>
    public void SetSkill(string id, bool enabled)
    {
        // A null result means the rules refused the toggle, and Values is left untouched.
        if (SkillAccessRules.ToggleSkill(SkillAccess, id, enabled, ExactLists) is { } next)
        {
            Values = Values with { SkillIds = next };
        }
    }

    /// <summary>
    /// Enabled state is decided by the rules from the resolved skill access, not from the plugin
    /// alone.
    /// </summary>
    public bool IsPluginEnabled(PluginChoice plugin) => SkillAccessRules.IsEnabled(plugin, SkillAccess);

    /// <summary>
    /// An unavailable plugin can never be toggled; an available one can be toggled only when the
    /// rules accept the flipped state.
    /// </summary>
    public bool CanTogglePlugin(PluginChoice plugin) =>
        plugin.Available && SkillAccessRules.TogglePlugin(SkillAccess, plugin, !IsPluginEnabled(plugin), ExactLists) != null;

    /// <summary>Mirror of CanTogglePlugin: a plugin disable the stricter skill rules reject can't be switched off here either.</summary>
    public void SetPlugin(PluginChoice plugin, bool enabled)
    {
        if (SkillAccessRules.TogglePlugin(SkillAccess, plugin, enabled, ExactLists) is not { } next)
        {
            return;
        }

        // A plugin toggle may change the skill list and the plugin list together, so both are
        // written in one assignment and ValuesChanged runs once.
        Values = Values with { SkillIds = next.SkillIds, PluginIds = next.PluginIds };
    }

    /// <summary>The built-in rows — integration-bound tools live with the integrations editor.</summary>
    public IReadOnlyList<Toolset> BuiltinToolsets =>
        Toolsets.Value?.Where(toolset => !ToolAccessRules.IsIntegrationToolset(toolset.Name)).ToList() ?? [];

    /// <summary>
    /// Recomputed on every read from the draft, the built-in toolset names, the integration options
    /// and ExactLists.
    /// </summary>
    public ToolAccess ToolAccess => ToolAccessRules.Resolve(
        Values, [.. BuiltinToolsets.Select(toolset => toolset.Name)], IntegrationOptions.Value ?? [], ExactLists);

    /// <summary>
    /// Implicit access can only be resolved once both the toolset and integration catalogues are
    /// loaded; explicit access is ready at once.
    /// </summary>
    public bool IsToolAccessReady => ToolAccess.Implicit
        ? Toolsets.Value != null && IntegrationOptions.Value != null
        : true;

    /// <summary>Live catalogue first, then stored MCP rows the catalogue doesn't carry any more.</summary>
    public IReadOnlyList<IntegrationRow> IntegrationRows =>
        ToolAccessRules.Rows(IntegrationOptions.Value ?? [], ToolAccess.Integrations);

    /// <summary>
    /// Only the account integrations marked as blocked.
    /// </summary>
    public IReadOnlyList<AccountIntegration> BlockedIntegrations => [.. AccountIntegrations.Where(item => item.IsBlocked)];

    void Apply(ToolAccess next)
    {
        // A result CanApply rejects leaves the draft as it is, the same check CanDisableToolsets
        // and CanDisableIntegration run beforehand.
        if (!ToolAccessRules.CanApply(next, ExactLists))
        {
            return;
        }

        // Toolsets and integrations are written together, so one edit triggers a single
        // ValuesChanged.
        Values = Values with { Toolsets = next.Toolsets, Integrations = next.Integrations };
    }

    /// <summary>
    /// True when any of the names is enabled: for names "a" and "b" with only "b" enabled, the row
    /// reads as on.
    /// </summary>
    public bool IsToolsetEnabled(IReadOnlyList<string> names) => names.Any(ToolAccess.Toolsets.Contains);

    /// <summary>
    /// Answers whether switching these names off would still pass CanApply.
    /// </summary>
    public bool CanDisableToolsets(IReadOnlyList<string> names) =>
        ToolAccessRules.CanApply(ToolAccessRules.SetToolsets(ToolAccess, names, false), ExactLists);

    public void SetToolsets(IReadOnlyList<string> names, bool enabled) =>
        Apply(ToolAccessRules.SetToolsets(ToolAccess, names, enabled));

    /// <summary>
    /// Matches the draft integration whose key equals the row id, or returns null when the draft
    /// has none.
    /// </summary>
    public AgentIntegration? Integration(IntegrationRow row) =>
        ToolAccess.Integrations.FirstOrDefault(item => item.Key == row.Id);

    /// <summary>
    /// Answers whether disabling this row would still pass CanApply.
    /// </summary>
    public bool CanDisableIntegration(IntegrationRow row) =>
        ToolAccessRules.CanApply(ToolAccessRules.SetIntegration(ToolAccess, row, false), ExactLists);

    public void SetIntegration(IntegrationRow row, bool enabled) =>
        Apply(ToolAccessRules.SetIntegration(ToolAccess, row, enabled));

    /// <summary>
    /// An access level change goes through the same CanApply gate as other edits.
    /// </summary>
    public void SetIntegrationAccess(IntegrationRow row, IntegrationAccess level) =>
        Apply(ToolAccessRules.SetAccess(ToolAccess, row, level));

    /// <summary>Seeds the model as if the network had answered — for the mirrored-state tests.</summary>
    public void Seed(
        AgentDetail detail,
        SettingsSection section = SettingsSection.Main,
        IReadOnlyList<ProjectOption>? projects = null,
        IReadOnlyList<Toolset>? toolsets = null,
        IReadOnlyList<AgentSkill>? skills = null,
        IReadOnlyList<PluginOption>? plugins = null,
        IReadOnlyList<AccountPlugin>? accountPlugins = null,
        IReadOnlyList<IntegrationOption>? integrationOptions = null,
        IReadOnlyList<AccountIntegration>? accountIntegrations = null)
    {
        // Tab is not changed here, and the slug check state is not reset.
        State = Loadable<AgentDetail>.Loaded(detail);
        // Goes through the Values setter, so ValuesChanged runs against the previous draft.
        Values = new AgentFormValues(detail.Agent);
        Section = section;
        // Every catalogue is marked Loaded, with empty lists where none are given, so the lazy
        // loaders later skip them.
        Projects = Loadable<IReadOnlyList<ProjectOption>>.Loaded(projects ?? []);
        Toolsets = Loadable<IReadOnlyList<Toolset>>.Loaded(toolsets ?? []);
        Skills = Loadable<IReadOnlyList<AgentSkill>>.Loaded(skills ?? []);
        Plugins = Loadable<IReadOnlyList<PluginOption>>.Loaded(plugins ?? []);
        AccountPlugins = accountPlugins ?? [];
        IntegrationOptions = Loadable<IReadOnlyList<IntegrationOption>>.Loaded(integrationOptions ?? []);
        AccountIntegrations = accountIntegrations ?? [];
    }

    /// <summary>
    /// Sets only State; the draft and the catalogues keep their current values.
    /// </summary>
    public void SeedFailure(string failure) => State = Loadable<AgentDetail>.Failed(failure);

    /// <summary>Seeds per-field problems and a slug verdict as though a save had just been answered.</summary>
    public void SeedErrors(Dictionary<AgentField, string> errors, SlugCheckState? slugState = null)
    {
        // Writes the map directly rather than through SetFieldErrors; the SlugState setter that
        // follows is what calls Root.Touch().
        fieldErrors = errors;
        SlugState = slugState ?? SlugCheckState.Idle;
    }
}
