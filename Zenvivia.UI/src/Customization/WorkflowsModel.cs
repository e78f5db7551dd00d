/*
 * Backs the scenario list screen. It loads workflow scenarios through the context's services and
 * filters them by search text and visibility. It also holds one create sheet and one open scenario
 * editor at a time. The create form reports a new workflow through a callback, which closes the
 * sheet, opens the scenario and reloads the list in the background.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Chat;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;
using System.Threading.Tasks;

namespace Zenvivia.UI.Customization;

/// <summary>The Scenarios tab: finding, creating, and opening workflow scenarios.</summary>
internal sealed class WorkflowsModel : Model
{
    /// <summary>
    /// Each value is passed to WorkflowScenario.Matches, and its label is shown to the user. "all"
    /// is the default, and EmptyState treats any other value as a filter.
    /// </summary>
    public static readonly IReadOnlyList<(string Value, string Label)> VisibilityOptions =
        new[]
        {
            ("all", "Все"), ("private", "Только мне"), ("organization", "Организации"),
            ("public", "Общедоступные")
        };

    private string query = "";
    private string visibility = "all";
    private WorkflowCreateModel createForm;
    private ScenarioModel scenario;
    private Loadable<IReadOnlyList<WorkflowScenario>> scenarios;

    public WorkflowsModel(CustomizationContext context) => Context = context;

    public CustomizationContext Context { get; }

    public string Query { get => query; set => Set(ref query, value); }
    public string Visibility { get => visibility; set => Set(ref visibility, value); }
    public WorkflowCreateModel CreateForm { get => createForm; set => Set(ref createForm, value); }
    /// <summary>Modal sheet shown over the surface; null when none.</summary>
    public object Sheet => CreateForm;
    /// <summary>The open scenario; null on the scenario list.</summary>
    public ScenarioModel Scenario { get => scenario; private set => Set(ref scenario, value); }
    public Loadable<IReadOnlyList<WorkflowScenario>> Scenarios { get => scenarios; private set => Set(ref scenarios, value); }
    /// <summary>Opens chat from the trigger tab with a drafted message; set by Shell.</summary>
    public Action<string, string> OnOpenAgentTrigger { get; set; }
    /// <summary>
    /// StartCreate does nothing unless both the workflow_graph feature and the workflow.create
    /// permission are on.
    /// </summary>
    public bool CanCreate => Context.IsFeatureEnabled("workflow_graph") && Context.IsPermitted("workflow.create");

    public IReadOnlyList<WorkflowScenario> Filtered
    {
        get
        {
            // The query and each item's name plus description go through the same SearchKey, and
            // then an ordinal substring test decides the match. An empty key matches every item.
            // Archived items are always dropped, and an unloaded list gives an empty result.
            string search = Format.SearchKey(Query);
            var items = new List<WorkflowScenario>();
            items.AddRange((Scenarios.Value ?? Array.Empty<WorkflowScenario>()).Where(item =>
                !item.ArchivedAt.HasValue && item.Matches(Visibility) && (search.Length == 0
                    || Format.SearchKey(item.Name + " " + item.Description).Contains(search, StringComparison.Ordinal))));
            return [.. items];
        }
    }

    public (string Title, string Message)? EmptyState
    {
        get
        {
            // Returns null before the first load or while any item remains. Otherwise the text
            // tells whether a search, a visibility filter or neither emptied the list. For
            // example, a blank query with "private" gives the visibility hint.
            if (Scenarios.Value == null || Filtered.Count > 0) return null;
            bool searched = Query.Trim().Length > 0;
            bool filtered = searched || Visibility != "all";
            return (filtered ? "Сценарии не найдены" : "Пока нет сценариев",
                searched ? "Попробуйте другое название или описание."
                : filtered ? "Выберите другой доступ к сценариям."
                : "Создайте сценарий из сохранённого запуска в чате.");
        }
    }

    public string Caption(WorkflowScenario item)
    {
        // Empty parts are dropped, so an undated item shows only the author, with no trailing
        // separator.
        string author = item.OwnerId == Context.CurrentUserId ? "Вы" : "Пользователь";
        string date = item.CreatedAt is { } created ? Format.NumericDate(created) : "";
        return string.Join(" · ", new[] { author, date }.Where(part => part.Length > 0));
    }

    /// <summary>Loads the list once on Scenarios tab activation; skips when already loaded or loading.</summary>
    public async Task ActivateAsync()
    {
        if (!Scenarios.IsIdle) return;
        await ReloadAsync();
    }

    public async Task ReloadAsync()
    {
        // Loading is shown only when no list exists yet. A later reload keeps the current list
        // visible until the new one arrives.
        if (Scenarios.Value == null) Scenarios = Loadable<IReadOnlyList<WorkflowScenario>>.Loading;
        try { Scenarios = Loadable<IReadOnlyList<WorkflowScenario>>.Loaded(await Context.Services.Workflows.ListAsync()); }
        catch (Exception error)
        {
            // Cancellation leaves the state as it is. Any other error marks the list as failed
            // only if nothing was loaded before, so a failed refresh keeps the old list.
            if (ServiceErrors.IsCancellation(error)) return;
            if (Scenarios.Value == null) Scenarios = Loadable<IReadOnlyList<WorkflowScenario>>.Failed("Не удалось загрузить сценарии");
        }
    }

    public void StartCreate()
    {
        if (!CanCreate) return;
        // After a successful create, the callback closes the sheet, opens the new scenario and
        // refreshes the list without waiting for it.
        CreateForm = new WorkflowCreateModel(Context, created =>
        {
            CreateForm = null;
            Open(created.Id);    // straight into the editor
            Detached.Run(ReloadAsync);
        });
    }

    public void Open(string id)
    {
        // The previous scenario is closed before it is replaced. The callback handed to the new
        // one reloads the list in the background.
        Scenario?.Close();
        Scenario = new ScenarioModel(id, Context, () => Detached.Run(ReloadAsync), OnOpenAgentTrigger);
    }

    /// <summary>Releases the open scenario without the leave guard.</summary>
    public void DropScenario()
    {
        Scenario?.Close();
        Scenario = null;
    }

    /// <summary>
    /// DropScenario is handed to the scenario's RequestLeave, so the release goes through its leave
    /// guard. With no scenario open, nothing happens.
    /// </summary>
    public void CloseScenario() => Scenario?.RequestLeave(DropScenario);
    public bool HasUnsavedChanges => Scenario?.IsDirty ?? false;
}

/// <summary>The "Новый воркфлоу" sheet: name and description of a new workflow.</summary>
internal sealed class WorkflowCreateModel : Model
{
    public const int NameLimit = 120;
    public const int DescriptionLimit = 1000;
    private const string Failed = "Не удалось создать воркфлоу. Повторите попытку.";
    /// <summary>
    /// Only refusals with these codes show their own message. Any other code, or an empty message,
    /// shows the generic failure text.
    /// </summary>
    private static readonly HashSet<string> ReadableCodes = new()
    { "scenario_name_required", "scenario_name_too_long", "scenario_name_taken" };

    private CustomizationContext context;
    private Action<WorkflowScenario> onCreated;
    private string name = "";
    private string description = "";
    private string error;
    private bool isCreating;

    public WorkflowCreateModel(CustomizationContext context, Action<WorkflowScenario> onCreated)
    {
        this.context = context;
        this.onCreated = onCreated;
    }

    /// <summary>
    /// Over-long input is cut, not rejected. For example, a 130-character name keeps its first 120
    /// characters.
    /// </summary>
    public string Name { get => name; set => Set(ref name, value.Length > NameLimit ? value[..NameLimit] : value); }

    public string Description
    {
        get => description;
        set => Set(ref description, value.Length > DescriptionLimit ? value[..DescriptionLimit] : value);
    }

    public string Error { get => error; private set => Set(ref error, value); }
    public bool IsCreating { get => isCreating; private set => Set(ref isCreating, value); }

    /// <summary>
    /// Both fields need non-whitespace text, and a submit already in progress blocks another.
    /// </summary>
    public bool CanSubmit => Name.Trim().Length > 0 && Description.Trim().Length > 0 && !IsCreating;

    public async Task SubmitAsync()
    {
        if (!CanSubmit) return;
        IsCreating = true;
        // The previous error is cleared before the call. The finally block resets IsCreating on
        // every path, cancellation included.
        Error = null;
        try
        {
            onCreated(await context.Services.Workflows.CreateAsync(Name.Trim(), Description.Trim()));
        }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error)) return;
            var refusal = WorkflowRefusal.FromError(error);
            Error = refusal?.Message is { Length: > 0 } message && ReadableCodes.Contains(refusal.Code)
                ? message : Failed;
        }
        finally { IsCreating = false; }
    }
}
