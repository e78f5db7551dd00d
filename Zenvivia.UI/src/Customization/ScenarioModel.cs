using Zenvivia.Core;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Состояние одного сценария (воркфлоу): версии, редактируемые ядром, и четыре вкладки.
/// Владеет жизненным циклом поллинга проверки инструментов.
/// </summary>
internal sealed class ScenarioModel(
    string scenarioId,
    CustomizationContext context,
    Action? onChanged = null,
    Action<string, string>? onOpenAgentTrigger = null) : Model
{
    /// <summary>Сколько раз проверяем, закончился ли опрос инструментов, прежде чем отчитаться как есть.</summary>
    private const int ToolCheckAttempts = 30;

    private readonly CustomizationContext context = context;
    private readonly Action onChanged = onChanged ?? (() => { });
    private readonly Action<string, string>? onOpenAgentTrigger = onOpenAgentTrigger;
    private ScenarioTab tab = ScenarioTab.Schema;

    public ScenarioCanvasModel Canvas { get; } = new();

    public string ScenarioId { get; } = scenarioId;
    public ScenarioTab Tab { get => tab; set => Set(ref tab, value); }

    public Loadable<WorkflowDetail> Detail { get => detail; private set => Set(ref detail, value); }
    private Loadable<WorkflowDetail> detail;

    /// <summary>Какая версия сейчас просматривается; <c>null</c> — действующая.</summary>
    public string? SelectedVersionId { get => selectedVersionId; private set => Set(ref selectedVersionId, value); }
    private string? selectedVersionId;

    /// <summary>Черновик линейной схемы версии.</summary>
    public IReadOnlyList<WorkflowStep> Steps { get => steps; private set => Set(ref steps, value); }
    private IReadOnlyList<WorkflowStep> steps = [];

    public IReadOnlyList<WorkflowVariable> Variables { get => variables; private set => Set(ref variables, value); }
    private IReadOnlyList<WorkflowVariable> variables = [];

    /// <summary>Граф-черновик, <c>null</c> без правок.</summary>
    private WorkflowGraph? WorkingGraph { get => workingGraph; set => Set(ref workingGraph, value); }
    private WorkflowGraph? workingGraph;

    /// <summary>История правок схемы для отмены и повтора.</summary>
    public GraphHistory History { get; private set; } = new();

    /// <summary>Коротко о последнем успешном действии на холсте.</summary>
    public string? CanvasMessage { get => canvasMessage; private set => Set(ref canvasMessage, value); }
    private string? canvasMessage;

    /// <summary>Версия, относительно которой считаются правки, общая для схемы и плоских полей.</summary>
    public string? BaseVersionId { get => baseVersionId; private set => Set(ref baseVersionId, value); }
    private string? baseVersionId;

    public bool IsSaving { get => isSaving; private set => Set(ref isSaving, value); }
    private bool isSaving;

    public bool IsPublishing { get => isPublishing; private set => Set(ref isPublishing, value); }
    private bool isPublishing;

    public bool IsUnpublishing { get => isUnpublishing; private set => Set(ref isUnpublishing, value); }
    private bool isUnpublishing;

    public bool IsRestoring { get => isRestoring; private set => Set(ref isRestoring, value); }
    private bool isRestoring;

    /// <summary>Сервер ушёл вперёд, пока шла правка; перезаписать можно только явным действием.</summary>
    public bool HasConflict { get => hasConflict; private set => Set(ref hasConflict, value); }
    private bool hasConflict;

    /// <summary>Причина последнего сбоя записи.</summary>
    public string? SaveError { get => saveError; private set => Set(ref saveError, value); }
    private string? saveError;

    /// <summary>
    /// Где и почему последняя запись отвергнута (<c>plugin_not_allowed</c>): сообщение с шагом,
    /// в котором нарушение. <c>null</c> до отказа и после любого изменения.
    /// </summary>
    public (string Step, string Message)? StepError { get => stepError; private set => Set(ref stepError, value); }
    private (string Step, string Message)? stepError;

    /// <summary>Отказ последней публикации с его проблемами, привязанный к проверенной версии.</summary>
    private (string Id, IReadOnlyList<WorkflowProblem> Problems)? refusal;

    /// <summary>Можно ли сейчас сохранить, и если нельзя — почему.</summary>
    public string? SaveDisabledReason =>
        HasConflict
            ? "Другой пользователь сохранил изменения. Перезапишите текущую схему своими правками или загрузите её с сервера."
            : CanEdit || IsSaving ? null : "Эта версия доступна только для просмотра.";
    public bool CanSave =>
        IsDirty && SaveDisabledReason is null && !IsSaving;

    /// <summary>Перезаписать можно только при конфликте с сервером и своих правках.</summary>
    public bool CanOverwrite => IsGraphModel && HasConflict && IsDirty && !IsSaving && CanEdit;

    /// <summary>Последнее сохранение прошло; показ гаснет по таймеру или от новой правки.</summary>
    public bool IsSaved { get => isSaved; private set => Set(ref isSaved, value); }
    private bool isSaved;

    /// <summary>Почему последняя попытка публикации не прошла, вне схемы проверки.</summary>
    public string? PublishError { get => publishError; private set => Set(ref publishError, value); }
    private string? publishError;

    /// <summary>Открыто окно с финальным подтверждением публикации.</summary>
    public bool IsConfirmingPublish { get => isConfirmingPublish; set => Set(ref isConfirmingPublish, value); }
    private bool isConfirmingPublish;

    /// <summary>Открыто окно с подтверждением снятия с публикации.</summary>
    public bool IsConfirmingUnpublish { get => isConfirmingUnpublish; set => Set(ref isConfirmingUnpublish, value); }
    private bool isConfirmingUnpublish;

    /// <summary>Почему последняя попытка снятия с публикации не прошла.</summary>
    public string? UnpublishError { get => unpublishError; private set => Set(ref unpublishError, value); }
    private string? unpublishError;

    /// <summary>Версия, к которой предложено вернуться; <c>null</c> — окно закрыто.</summary>
    public WorkflowVersion? RestoreTarget { get => restoreTarget; private set => Set(ref restoreTarget, value); }
    private WorkflowVersion? restoreTarget;

    /// <summary>Почему последняя попытка возврата не прошла.</summary>
    public string? RestoreError { get => restoreError; private set => Set(ref restoreError, value); }
    private string? restoreError;

    /// <summary>Палитра возможностей чата открыта.</summary>
    public bool IsShowingLibrary { get => isShowingLibrary; private set => Set(ref isShowingLibrary, value); }
    private bool isShowingLibrary;

    /// <summary>Из какого порта шага новый шаг продолжит цепочку; <c>null</c> — в конец цепочки.</summary>
    public (string Id, string Port)? LibraryConnection { get => libraryConnection; private set => Set(ref libraryConnection, value); }
    private (string Id, string Port)? libraryConnection;

    public NodeLibraryModel Library { get; } = new(context);

    /// <summary>Help открыт.</summary>
    public bool IsShowingHelp { get => isShowingHelp; set => Set(ref isShowingHelp, value); }
    private bool isShowingHelp;

    /// <summary>Открыто окно с вопросом о несохранённых изменениях перед уходом.</summary>
    public bool IsConfirmingLeave { get => isConfirmingLeave; private set => Set(ref isConfirmingLeave, value); }
    private bool isConfirmingLeave;

    /// <summary>Триггеры, с которыми агент-оркестратор может запускать этот воркфлоу.</summary>
    public Loadable<IReadOnlyList<WorkflowTrigger>> Triggers { get => triggers; private set => Set(ref triggers, value); }
    private Loadable<IReadOnlyList<WorkflowTrigger>> triggers;

    public ScenarioRunsModel Runs { get; } = new(scenarioId, context);
    /// <summary>
    /// The access model gets the same no-op fallback separately, because it takes the raw parameter
    /// rather than the field.
    /// </summary>
    public ScenarioAccessModel Access { get; } = new(scenarioId, context, onChanged ?? (() => { }));

    /// <summary>Варианты инструментов для создания воркфлоу-скиллов.</summary>
    public ResourceCatalog Toolsets { get => toolsets; private set => Set(ref toolsets, value); }
    private ResourceCatalog toolsets = new();

    /// <summary>Планировочные навыки, готовые к управлению воркфлоу.</summary>
    public ResourceCatalog PlannerSkills { get => plannerSkills; private set => Set(ref plannerSkills, value); }
    private ResourceCatalog plannerSkills = new();

    /// <summary>Живые планы плагинов; наборы скилла и тулсета не касаются, они — каталог шага chat_plugins.</summary>
    public IReadOnlyList<Plugin> Plugins { get => plugins; private set => Set(ref plugins, value); }
    private IReadOnlyList<Plugin> plugins = [];

    /// <summary>Корпоративные коннекторы, доступные владельцу.</summary>
    public ResourceCatalog Corporate { get => corporate; private set => Set(ref corporate, value); }
    private ResourceCatalog corporate = new();

    /// <summary>Доступные документы для «Поиска в документах».</summary>
    public ResourceCatalog Documents { get => documents; private set => Set(ref documents, value); }
    private ResourceCatalog documents = new();

    /// <summary>Базы знаний сценария.</summary>
    public ResourceCatalog Knowledge { get => knowledge; private set => Set(ref knowledge, value); }
    private ResourceCatalog knowledge = new();

    private string? UserId => context.CurrentUserId;
    public WorkflowScenario? Scenario => Detail.Value?.Scenario;
    public string Title => Scenario?.Name ?? "Workflow";
    public WorkflowVersion? CurrentVersion => Detail.Value?.Version;

    public IReadOnlyList<WorkflowVersion> Versions =>
        [.. (Detail.Value?.Versions ?? []).OrderByDescending(version => version.Number)];

    public WorkflowVersion? Version
    {
        get
        {
            var id = SelectedVersionId;
            // An id that matches no version falls back to the current version.
            return id is not null && Detail.Value?.Versions.FirstOrDefault(version => version.Id == id) is { } selected
                ? selected : CurrentVersion;
        }
    }

    public bool IsCurrentVersion => Version is not null && Version.Id == CurrentVersion?.Id;
    public bool IsGraphModel => Version?.Graph is not null;
    private GraphMode ScenarioMode => Scenario?.Status switch
    {
        "draft" => GraphMode.Draft,
        "published" => GraphMode.Published,
        _ => GraphMode.Viewer,
    };

    /// <summary>Истинный режим выбранной версии. Старые версии — лишь просмотр, текущая — по статусу сценария.</summary>
    public GraphMode GraphMode =>
        !IsCurrentVersion ? GraphMode.Viewer : ScenarioMode;

    /// <summary>
    /// Локальный черновик текущей схемы. Она живёт отдельно от опубликованной версии: за уходом
    /// остаётся «Есть несохранённые изменения», а не молчаливый возврат всего холста к опубликованному.
    /// </summary>
    public WorkflowGraph? GraphDraft =>
        WorkingGraph is { } graph && graph != CurrentVersion?.Graph ? graph : null;

    /// <summary>Холст показывает черновик, если он есть; иначе последнюю сохранённую версию.</summary>
    public WorkflowGraph? Graph =>
        Version?.Graph is not { } saved ? null : IsCurrentVersion ? WorkingGraph ?? saved : saved;
    public bool CanManage => Scenario?.CanManage(UserId) ?? false;
    public bool IsPublishedEditing => IsGraphModel && GraphMode == GraphMode.Published
        && Scenario?.CanPublish == true && CanManage;
    /// <summary>
    /// The graph model follows scenario status and rights, and also locks during publish, unpublish
    /// or restore. The flat model locks on a conflict, on a past version and on archiving.
    /// </summary>
    public bool CanEdit => !IsSaving && (IsGraphModel
        ? (GraphMode == GraphMode.Draft || IsPublishedEditing) && CanManage && !IsBusyOnServer
        : !HasConflict && IsCurrentVersion && Scenario?.ArchivedAt is null);

    /// <summary>Длящаяся операция на сервере: правка холста и схемы на это время недоступна.</summary>
    private bool IsBusyOnServer => IsPublishing || IsUnpublishing || IsRestoring;

    /// <summary>Есть ли несохранённые правки: в холсте или в плоских полях.</summary>
    public bool IsDirty
    {
        get
        {
            // The graph model compares only the graph draft. The flat model compares steps and
            // variables with the viewed current version, and past versions are never dirty.
            if (IsGraphModel) return GraphDraft is not null;
            if (Version is null || !IsCurrentVersion)
            {
                return false;
            }

            return !Steps.SequenceEqual(Version.Steps) || !Variables.SequenceEqual(Version.Variables);
        }
    }
    public string StatusLabel => IsGraphModel
        ? WorkflowScenario.StatusLabel(Scenario?.Status ?? "")
        : WorkflowScenario.StatusLabel(Version?.Status ?? "");
    public string Subtitle =>
        Version is not { } version ? ""
        : string.Join(" · ", ((IReadOnlyList<string>)[$"Версия v{version.Number}", StatusLabel])
            .Where(part => part.Length > 0));

    /// <summary>Проверка, прошедшая по состоянию текущей версии; иначе считать схему заведомо рабочей — значит солгать.</summary>
    private WorkflowState? CheckedState =>
        Detail.Value?.State is { } state && state.Id == Version?.Id ? state : null;
    /// <summary>
    /// Проблемы, которые честно сказать в текущем виде: серверная проверка (а не то, что накопил черновик),
    /// если сервер уже дал полный отказ на последнюю публикацию.
    /// </summary>
    public IReadOnlyList<WorkflowProblem>? Problems
    {
        get
        {
            if (!IsGraphModel || CheckedState is not { } state)
            {
                return null;
            }

            // A stored refusal replaces the checked problems only while it refers to the same
            // state id.
            return refusal is (var id, var found) && id == state.Id ? found : state.Problems;
        }
    }

    public IReadOnlyList<WorkflowProblem> ProblemsOf(string nodeId) =>
        [.. (Problems ?? []).Where(problem => problem.NodeId == nodeId)];

    public bool ShowsPublish => IsGraphModel && GraphMode == GraphMode.Draft && CanManage;
    public string? PublishDisabledReason
    {
        get
        {
            if (Scenario?.CanPublish == false)
            {
                return "Опубликовать воркфлоу может его владелец или пользователь с правом публикации.";
            }

            if (GraphDraft is not null)
            {
                return "Сохраните изменения перед публикацией.";
            }
            // Publishing needs a check result for the viewed version; without one the button stays
            // off.
            return CheckedState is not null ? null : "Проверка воркфлоу сейчас недоступна, публикация выключена.";
        }
    }
    public bool CanPublish => PublishDisabledReason is null && !IsSaving && !IsPublishing;
    public bool ShowsSave => !IsGraphModel || GraphMode == GraphMode.Draft || IsPublishedEditing;

    /// <summary>Строка состояния записи: текст и признак ошибки; при конфликте не показывается.</summary>
    public (string Text, bool IsError)? StatusNotice
    {
        get
        {
            // The order sets precedence: a conflict hides everything, then an error, then saving,
            // then unsaved edits, then the saved flag.
            if (HasConflict)
            {
                return null;
            }
            if (SaveError is { } error)
            {
                return (error, true);
            }
            if (IsSaving)
            {
                return ("Сохраняем…", false);
            }
            if (IsDirty)
            {
                return ("Есть несохранённые изменения", false);
            }
            return IsSaved ? ("Изменения сохранены", false) : null;
        }
    }

    public int? LatestVersionNumber => CurrentVersion?.Number;

    public async Task LoadAsync()
    {
        // Only the first call loads; later calls do nothing once loading has started or finished.
        if (!Detail.IsIdle)
        {
            return;
        }

        await ReloadAsync();
    }

    public async Task ReloadAsync()
    {
        // A reload keeps showing the loaded detail instead of switching back to a loading state.
        if (Detail.Value is null)
        {
            Detail = Loadable<WorkflowDetail>.Loading;
        }

        try
        {
            var fresh = await context.Services.Workflows.DetailAsync(ScenarioId);
            Accept(fresh);
            FollowToolCheck();
        }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error))
            {
                return;
            }
            // A failed reload keeps the last good detail; only a first load shows the failure.
            if (Detail.Value is null)
            {
                Detail = Loadable<WorkflowDetail>.Failed("Не удалось загрузить схему сценария");
            }
        }
    }

    public void Close()
    {
        isClosed = true;
        toolCheck?.Cancel();
        savedTimer?.Cancel();
    }
    private bool isClosed;

    /// <summary>Проверка инструментов догоняется на бэкенде, сразу после загрузки она обычно ещё не закончена.</summary>
    private void FollowToolCheck()
    {
        // Any earlier poll is stopped before deciding whether to start a new one, so at most one
        // poll loop runs per model and a reload never leaves an old loop behind.
        toolCheck?.Cancel();
        toolCheck = null;
        if (isClosed || Detail.Value?.State?.IsToolCheckPending != true)
        {
            return;
        }

        // The loop keeps its own token source rather than reading the field, which a later reload
        // may already have replaced.
        var watch = toolCheck = new CancellationTokenSource();
        Detached.Run(async () =>
        {
            var attempt = 0;
            // Failed requests and still-pending results both use up an attempt. With 30 attempts
            // and a 2-second pause before each, the loop gives up after about a minute of waiting
            // plus request time.
            while (attempt < ToolCheckAttempts)
            {
                await context.Sleep(TimeSpan.FromSeconds(2), watch.Token);
                if (watch.IsCancellationRequested) return;
                WorkflowDetail state;
                try
                {
                    state = await context.Services.Workflows.DetailAsync(ScenarioId, watch.Token);
                }
                catch (Exception error) when (!ServiceErrors.IsCancellation(error))
                {
                    attempt++;
                    continue;
                }
                // The token is checked again after the request, because Close or a newer poll may
                // cancel it while the request is in flight; a late result must not reach Accept.
                if (watch.IsCancellationRequested) return;
                Accept(state);
                // The loop stops as soon as the tool check is no longer pending, including when
                // the response has no state at all.
                if (state.State?.IsToolCheckPending != true) return;
                attempt++;
            }
        });
    }

    private void Accept(WorkflowDetail fresh)
    {
        // Everything the conflict check needs is read before Detail is replaced, because IsDirty
        // and Version read Detail and would otherwise compare against the fresh server copy.
        var first = Detail.Value is null;
        var current = Detail.Value?.Version;
        var hadChanges = IsDirty;
        Detail = Loadable<WorkflowDetail>.Loaded(fresh);

        var vanished = false;
        // A selected past version that the server no longer lists falls back to the current one.
        // That counts as a new schema for the canvas.
        if (SelectedVersionId is { } selected && fresh.Versions.All(version => version.Id != selected))
        {
            SelectedVersionId = null;
            vanished = true;
        }

        // Unsaved edits are never overwritten here. The method returns with the drafts intact, and
        // a conflict is raised only if the server's current version changed its id or fingerprint
        // since the edit began.
        if (hadChanges && current is not null)
        {
            // Сервер ушёл вперёд, пока здесь шла правка: поверх неё фоновый опрос
            // проверки инструментов больше не подменяет холст.
            if (fresh.Version?.Id != current.Id || fresh.Version?.Fingerprint != current.Fingerprint)
            {
                HasConflict = true;
            }

            return;
        }

        // This point is reached only without local edits, so the drafts can follow the fresh
        // version safely.
        ResetDrafts();
        // On the first load, or when the viewed version no longer exists on the server, the canvas
        // starts over; otherwise only stale ids are pruned.
        if (first || vanished)
        {
            // Холст — долго живущее состояние: новая схема снимается целиком, с историей её перестановок.
            RemountCanvas();
            return;
        }

        // Холст пересобран под свежие проблемы, размер и выделение живут дальше.
        Canvas.Prune(CanvasGraph);
    }

    /// <summary>Свежая схема снимается целиком: раскладка, размер и история — одно долго живущее состояние.</summary>
    private void RemountCanvas()
    {
        Canvas.Reset(CanvasGraph);
        // Problem marks start visible only when the fresh schema has problems.
        Canvas.ShowsProblems = Problems is { Count: > 0 };
    }

    private void ResetDrafts()
    {
        Steps = Version?.Steps ?? [];
        Variables = Version?.Variables ?? [];
        WorkingGraph = null;
        History.Reset();
        CanvasMessage = null;
        BaseVersionId = CurrentVersion?.Id;
        HasConflict = false;
        SaveError = null;
        StepError = null;
        Changed();
    }

    public void SelectTab(ScenarioTab next)
    {
        Tab = next;
        Detached.Run(LoadTabAsync);
    }

    public Task LoadTabAsync() => Tab switch
    {
        ScenarioTab.Triggers => LoadTriggersAsync(),
        ScenarioTab.Runs => Runs.LoadAsync(),
        ScenarioTab.Access when Scenario is { } scenario => Access.LoadAsync(scenario, PublishedVersion, CanManage),
        _ => Task.CompletedTask,
    };

    /// <summary>Номер опубликованной версии, и только она: «снято с публикации» зарывает последнюю.</summary>
    public int? PublishedVersion => Scenario?.IsPublished == true ? CurrentVersion?.Number : null;

    public async Task LoadTriggersAsync()
    {
        if (Triggers.Value is null)
        {
            Triggers = Loadable<IReadOnlyList<WorkflowTrigger>>.Loading;
        }

        try
        {
            Triggers = Loadable<IReadOnlyList<WorkflowTrigger>>.Loaded(
                await context.Services.Workflows.TriggersAsync(ScenarioId));
        }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error))
            {
                return;
            }
            // 403 gets its own text; otherwise the server's "message" is used if it is not blank,
            // then a generic text.
            Triggers = Loadable<IReadOnlyList<WorkflowTrigger>>.Failed(
                ServiceErrors.ServerError(error)?.Status == 403
                    ? "Триггеры агентов недоступны: у вас нет доступа к разделу «Агенты»."
                    : Json.At(ServiceErrors.ServerDetail(error), "message").NonBlank()
                        ?? "Не удалось загрузить триггеры воркфлоу");
        }
    }

    /// <summary>Переход в настройки агента сработает только если он был передан извне.</summary>
    public bool CanOpenAgentTrigger => onOpenAgentTrigger is not null;

    public void OpenAgentSettings(WorkflowTrigger trigger) =>
        RequestLeave(() => onOpenAgentTrigger?.Invoke(trigger.AgentId, trigger.Id));

    /// <remarks>Владелец добавил в роль свой навык — сам его заменяет или убирает, редактору такие строки не показывают.</remarks>
    public bool IsOwner => !string.IsNullOrEmpty(UserId) && Scenario?.OwnerId == UserId;
    public IReadOnlyList<ResourceOption> SkillOptions =>
        [.. PlannerSkills.Options.Where(option => IsOwner || option.Source == "builtin")];

    /// <summary>Список агентов скрывает возможности с именем mcp:..., workflow не должен их предлагать.</summary>
    public IReadOnlyList<ResourceOption> ToolOptions =>
        [.. Toolsets.Options.Where(option => !option.Value.StartsWith("mcp:", StringComparison.Ordinal))];

    public IReadOnlyList<ResourceOption> DocumentOptions =>
        [.. Documents.Options.Where(option => option.OwnerId == UserId)];

    public IReadOnlyList<ResourceOption> PluginOptions(IReadOnlyList<string> selected)
    {
        var ownerId = Scenario?.OwnerId ?? "";
        // A co-editor sees only the ids already selected. An id missing from the list is shown as
        // the owner's plugin so it can still be removed.
        if (IsCoEditor)
        {
            // Чужой плагин в список каталога не попадает; сохранённый id остаётся видимым и его можно снять.
            return
            [
                .. selected.Select(id => new ResourceOption(
                    id, Plugins.FirstOrDefault(plugin => plugin.Id == id)?.Title
                        ?? "Плагин владельца сценария (" + id + ")")),
            ];
        }

        // With no known owner, plugins of any owner are offered.
        var selectable = Plugins.Where(plugin => plugin.IsWorkflowEligible
            && plugin.DisplayStatus != "disabled"
            && (ownerId.Length == 0 || plugin.OwnerId == ownerId)).ToList();
        // Selected ids outside the selectable set are kept and marked. For example, if plugin B is
        // disabled, the list shows A and then "B — Требует внимания".
        var orphaned = selected.Where(id => selectable.All(plugin => plugin.Id != id))
            .Select(id => new ResourceOption(
                id, (Plugins.FirstOrDefault(plugin => plugin.Id == id)?.Title ?? id) + " — Требует внимания"));
        return [.. selectable.Select(plugin => new ResourceOption(plugin.Id, plugin.Title)), .. orphaned];
    }

    public bool IsCoEditor => !string.IsNullOrEmpty(UserId)
        && Scenario?.OwnerId is { Length: > 0 } owner && owner != UserId;

    public async Task LoadCatalogsAsync()
    {
        if (areCatalogsLoaded)
        {
            return;
        }
        // The flag is set before the first await, so several detached calls from selecting,
        // inspecting or connecting nodes issue only one set of requests. A catalog that failed is
        // not requested again by this method.
        areCatalogsLoaded = true;
        var workflows = context.Services.Workflows;
        var isGraph = IsGraphModel;
        // Корпоративные коннекторы сервер отдаёт только владельцу: гостю сценария просьба лишь получит отказ.
        var isOwner = IsOwner && isGraph;
        Toolsets = Toolsets with { IsLoading = true };
        PlannerSkills = PlannerSkills with { IsLoading = true };
        if (isOwner)
        {
            Corporate = Corporate with { IsLoading = true };
            Documents = Documents with { IsLoading = true };
            Knowledge = Knowledge with { IsLoading = true };
        }

        // The nullable element type makes Task.FromResult produce the same Task<T?> shape that
        // Quiet returns.
        var noDocuments = (IReadOnlyList<ResourceOption>?)[];
        // All requests start before the first await so they run concurrently; they are then
        // awaited one by one.
        var loadedTools = Quiet(() => workflows.ToolsetsAsync());
        var loadedSkills = Quiet(() => workflows.PlannerSkillsAsync());
        // The plugin list is fetched only for the flat step model; the graph model gets an empty
        // list.
        var loadedPlugins = isGraph ? Task.FromResult<IReadOnlyList<Plugin>>([])
            : Quiet(() => context.Services.Plugins.ListAsync());
        var loadedCorporate = isOwner ? Quiet(() => context.Services.Integrations.CorporateConnectionsAsync(isGraph))
            : Task.FromResult<IReadOnlyList<CorporateConnection>?>([]);
        var loadedDocuments = isOwner ? Quiet(() => workflows.DocumentsAsync()) : Task.FromResult(noDocuments);
        var loadedKnowledge = isOwner ? Quiet(() => workflows.KnowledgeBasesAsync()) : Task.FromResult(noDocuments);

        Toolsets = Catalog(await loadedTools);
        PlannerSkills = Catalog(await loadedSkills);
        var loadedPluginList = await loadedPlugins;
        Plugins = loadedPluginList ?? [];
        var loadedCorporateList = await loadedCorporate;
        // Only available connections are offered, and each one is prefixed with "mcp:". A null
        // list means the request failed, and Catalog marks that catalog as failed.
        Corporate = Catalog(loadedCorporateList?.Where(connection => connection.IsAvailable)
            .Select(connection => new ResourceOption("mcp:" + connection.Key, connection.Name)).ToList());
        Documents = Catalog(await loadedDocuments);
        Knowledge = Catalog(await loadedKnowledge);
    }

    private static async Task<T?> Quiet<T>(Func<Task<T>> request) where T : class
    {
        // Any exception, cancellation included, becomes null, which Catalog then reports as a
        // failed catalog.
        try { return await request(); } catch (Exception) { return null; }
    }

    /// <summary>
    /// null means the load failed, while an empty list means it loaded and has no entries.
    /// </summary>
    private static ResourceCatalog Catalog(IReadOnlyList<ResourceOption>? options) =>
        new() { Options = options ?? [], IsFailed = options is null };

    /// <summary>Граф холста; без гейта режима и прав — чтобы значки проблем оставались при просмотре старой версии.</summary>
    public CanvasGraph CanvasGraph => Graph is { } graph
        ? CanvasLayout.Graph(graph)
        : CanvasLayout.Legacy(Steps, Variables.Count);

    /// <summary>Шаг, который сейчас раскрыт в инспекторе.</summary>
    public string? InspectedNodeId => Canvas.InspectedId(CanvasGraph);

    /// <summary>Шаги с ошибкой, показанной в данный момент, — именно видимые карточки обводит холст.</summary>
    public IReadOnlySet<string> InvalidNodeIds
    {
        get
        {
            // Problem outlines follow the canvas toggle, but the step named by the last save
            // refusal is always outlined.
            var ids = (Canvas.ShowsProblems
                ? Problems ?? System.Array.Empty<WorkflowProblem>()
                : Array.Empty<WorkflowProblem>()).Select(problem => problem.NodeId).OfType<string>().ToHashSet();
            if (StepError is (var id, _))
            {
                ids.Add(id);
            }
            return ids;
        }
    }

    /// <summary>
    /// Полная проверка хоть раз была. До этого «Предварительные проблемы» ссылаются на бэкенд —
    /// считать их собственными нечестно, но и прятать холст за слово «проверке» нельзя: он работает.
    /// </summary>
    public bool CanShowProblems => Problems is not null;

    /// <summary>Выделяет шаг; открывает его в инспекторе только с одним выделенным шагом.</summary>
    public void SelectNode(string? nodeId, bool additive = false)
    {
        Canvas.Select(nodeId, additive);
        // Catalogs load only when a single step ends up open in the inspector.
        if (InspectedNodeId is not null)
        {
            Detached.Run(LoadCatalogsAsync);
        }
    }

    /// <summary>Открывает шаг по кнопке в выписке проблем: снимает множественное выделение и раскрывает шаг.</summary>
    public void Inspect(string nodeId)
    {
        Canvas.Focus(nodeId, CanvasGraph);
        Detached.Run(LoadCatalogsAsync);
    }

    public void CloseInspector() => Canvas.ClearSelection();

    /// <summary>Не сбрасывает выделение: правка в инспекторе не должна закрывать сам инспектор.</summary>
    public void UpdateNode(WorkflowNode node) => ChangeGraph(graph => (graph with
    {
        Nodes = [.. graph.Nodes.Select(item => item.Id == node.Id ? node : item)],
    }).DropLinksOfMissingPorts(node.Id));

    /// <summary>
    /// Меняет схему с заметкой в истории. Правка, не изменившая схему, в историю не попадает
    /// и возвращает <c>false</c>.
    /// </summary>
    public bool ChangeGraph(Func<WorkflowGraph, WorkflowGraph> change)
    {
        // Edits always apply to the current version's graph. For an older version, GraphMode is
        // Viewer, so CanEdit is false there.
        if (!IsGraphModel || !CanEdit || CurrentVersion?.Graph is not { } saved)
        {
            return false;
        }

        var before = WorkingGraph ?? saved;
        var next = change(before);
        // A change that returns an equal graph records nothing and does not clear the save state.
        if (next == before)
        {
            return false;
        }

        History.Record(before);
        WorkingGraph = next;
        // The base is set on the first edit after a reset and then kept, so later edits are still
        // compared against the version the draft started from.
        BaseVersionId ??= CurrentVersion.Id;
        ClearSaveState();
        Changed();
        return true;
    }

    /// <summary>Заменяет шаг целиком.</summary>
    public void UpdateStep(WorkflowStep step)
    {
        if (!CanEdit) return;
        var next = new List<WorkflowStep>(Steps.Select(item => item.Id == step.Id ? step : item));
        Steps = next.AsReadOnly();
        ClearSaveState();
    }
    /// <summary>Заменяет список переменных целиком.</summary>
    public void UpdateVariables(IReadOnlyList<WorkflowVariable> next)
    {
        if (!CanEdit) return;
        Variables = next;
        ClearSaveState();
    }

    /// <summary>Сохранённое сообщение устаревает ровно на миг правки: флаг «сохранено» по ней не показывается.</summary>
    private void ClearSaveState()
    {
        CanvasMessage = null;
        SaveError = null;
        StepError = null;
        IsSaved = false;
        savedTimer?.Cancel();
    }

    /// <summary>Только предыдущие шаги: им достанутся новые данные, а обратная связь цикличности не внесла бы.</summary>
    public IReadOnlyList<ResourceOption> DependencyOptions(WorkflowStep step)
    {
        // An unknown step or the first step has no earlier steps. For steps A, B, C, step C gets A
        // and B.
        var index = Steps.ToList().FindIndex(item => item.Id == step.Id);
        if (index <= 0)
        {
            return [];
        }

        return [.. Steps.Take(index).Select(item => new ResourceOption(item.Id, item.DisplayTitle))];
    }

    /// <summary>Перезаписывает более новое сохранение на сервере своими правками.</summary>
    public Task<bool> OverwriteAsync() => SaveAsync(overwriting: true);

    /// <summary>
    /// Записывает черновик рядом с опубликованной версией: граф, если он правился, иначе линейную схему.
    /// Сохранение не публикует.
    /// </summary>
    public async Task<bool> SaveAsync(bool overwriting = false)
    {
        // An ordinary save is blocked by a conflict through SaveDisabledReason. After a conflict,
        // only the overwrite path can send the draft.
        if (!(overwriting ? CanOverwrite : CanSave))
        {
            return false;
        }

        IsSaving = true;
        try
        {
            ClearSaveState();
            try
            {
                // A graph draft is sent with the version it was based on, so the server can detect
                // that it has moved on. The flat step list is sent without a base.
                if (GraphDraft is { } graph)
                {
                    await context.Services.Workflows.SaveGraphAsync(
                        ScenarioId, graph, BaseVersionId ?? CurrentVersion?.Id ?? "", overwriting);
                }
                else
                {
                    await context.Services.Workflows.SaveStepsAsync(ScenarioId, Steps, Variables);
                }
            }
            catch (Exception error)
            {
                if (ServiceErrors.IsCancellation(error))
                {
                    return false;
                }
                var refusal = WorkflowRefusal.FromError(error);
                // WORKFLOW_STATE_STALE sets no SaveError; the conflict banner takes over and
                // StatusNotice stays empty.
                if (refusal?.Code == "WORKFLOW_STATE_STALE")
                {
                    // Сервер ушёл вперёд: правки остаются, перезаписать их можно только явным действием.
                    HasConflict = true;
                }
                else if (refusal?.Code == "plugin_not_allowed")
                {
                    // An empty server message is replaced, so the step error and the save error
                    // always contain text.
                    var message = refusal.Message.Length == 0 ? "Плагин нельзя использовать в этом шаге" : refusal.Message;
                    StepError = (refusal.Target, message);
                    SaveError = $"Не удалось сохранить изменения: {message}";
                }
                else
                {
                    SaveError = IsGraphModel
                        ? (refusal is not null ? ScenarioStrings.NonEmptyText(refusal.Message) : null) ?? "Не удалось сохранить изменения"
                        : "Не удалось сохранить изменения";
                }
                return false;
            }

            // Сохранённая схема становится версией, и её состояние (проверка, триггеры, проверка плагинов)
            // приходит с сервера целиком.
            WorkingGraph = null;
            SelectedVersionId = null;
            // A stored publish refusal belongs to the version it checked, and the save has just
            // replaced that version.
            refusal = null;
            var fresh = await Fresh();
            if (fresh is not null)
            {
                Detail = Loadable<WorkflowDetail>.Loaded(fresh);
            }
            ResetDrafts();
            Canvas.Prune(CanvasGraph);
            FollowToolCheck();
            // This comes after ResetDrafts and ClearSaveState-style resets so that nothing later
            // in the method clears the saved flag.
            ShowSaved();
            onChanged();
            return true;
        }
        finally
        {
            // IsSaving is cleared on every path, including the early returns after cancellation
            // and refusal.
            IsSaving = false;
        }
    }

    private async Task<WorkflowDetail?> Fresh()
    {
        try { return await context.Services.Workflows.DetailAsync(ScenarioId); } catch (Exception) { return null; }
    }

    private void ShowSaved()
    {
        IsSaved = true;
        // Each save restarts the 3-second timer. After Close no timer is started, so the flag
        // stays set.
        savedTimer?.Cancel();
        if (isClosed)
        {
            return;
        }

        var timer = savedTimer = new CancellationTokenSource();
        Detached.Run(async () =>
        {
            await context.Sleep(TimeSpan.FromSeconds(3), timer.Token);
            // A cancelled timer leaves the flag alone, because the cancelling code has already set
            // it.
            if (!timer.IsCancellationRequested) IsSaved = false;
        });
    }

    /// <summary>Берёт сервер целиком и обрывает правку: схема, история и проблемы признаются устаревшими.</summary>
    public async Task AcceptLatestAsync()
    {
        if (IsSaving)
        {
            return;
        }
        try
        {
            var fresh = await context.Services.Workflows.DetailAsync(ScenarioId);
            // This is captured before SelectedVersionId is cleared; it records whether a past
            // version was being viewed.
            var reset = SelectedVersionId is not null;
            Detail = Loadable<WorkflowDetail>.Loaded(fresh);
            SelectedVersionId = null;
            ResetDrafts();
            // Версию выбрали из истории — холст снимается целиком под свежую схему.
            if (reset)
            {
                RemountCanvas();
            }
            else
            {
                Canvas.Prune(CanvasGraph);
            }
        }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error))
            {
                return;
            }
            // On failure the drafts are untouched, so IsDirty still tells whether local edits
            // survive.
            context.Notify(KitTone.Danger, IsDirty
                ? "Не удалось обновить схему. Ваши правки сохранены в редакторе."
                : "Не удалось загрузить схему сценария");
        }
    }

    public void RequestPublish()
    {
        if (!ShowsPublish || !CanPublish)
        {
            return;
        }
        PublishError = null;
        // Problems are turned on before confirming, so the dialog opens over a canvas that marks
        // every failing step.
        Canvas.ShowsProblems = true;
        IsConfirmingPublish = true;
    }

    public async Task PublishAsync()
    {
        if (!ShowsPublish || !CanPublish)
        {
            return;
        }
        IsPublishing = true;
        PublishError = null;
        try
        {
            await context.Services.Workflows.PublishAsync(ScenarioId);
            refusal = null;
            IsConfirmingPublish = false;
            Canvas.ShowsProblems = false;
            // If the refetch fails, publishing still counts as done, but Detail and the drafts
            // stay as they were.
            var fresh = await Fresh();
            if (fresh is not null)
            {
                Detail = Loadable<WorkflowDetail>.Loaded(fresh);
                ResetDrafts();
                Canvas.Prune(CanvasGraph);
            }
            context.Notify(KitTone.Success, "Воркфлоу опубликован.");
            onChanged();
        }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error))
            {
                return;
            }
            // Отказ проверки приносит набор проблем: он показывается вместо проверки сохранённой версии,
            // чтобы в выписке были строки, на которые можно нажать.
            if (CheckedState is { } state
                && WorkflowRefusal.FromError(error) is { Code: "WORKFLOW_CHECK_FAILED", Problems: { Count: > 0 } } rejected)
            {
                refusal = (state.Id, rejected.Problems);
                // refusal is a plain field with no change notification, so the update has to be
                // announced here.
                Changed();
            }
            // The confirmation closes on any failure, so the problem list behind it becomes
            // reachable.
            IsConfirmingPublish = false;
            context.Notify(KitTone.Danger, PublishRefusalText(error));
        }
        finally
        {
            IsPublishing = false;
        }
    }

    /// <summary>Почему публикацию не приняли: каждый код бэкенда — своё понятное объяснение, не общее «что-то пошло не так».</summary>
    public static string PublishRefusalText(Exception error)
    {
        var refusal = WorkflowRefusal.FromError(error);
        if (refusal?.Code == "WORKFLOW_CHECK_FAILED")
        {
            // Полная проверка уже перечислила схемные причины в выписке — здесь нужна только причина самого отказа.
            return ScenarioStrings.NonEmptyText(refusal.Message) ?? "Не удалось опубликовать воркфлоу. Повторите попытку.";
        }
        if (refusal?.Code == "PUBLISH_DENIED")
        {
            return "Опубликовать воркфлоу может его владелец или пользователь с правом публикации.";
        }
        return ServiceErrors.ServerError(error)?.Status == 404
            ? "Воркфлоу не найден или больше недоступен."
            : "Не удалось опубликовать воркфлоу. Повторите попытку.";
    }

    public bool CanEditStructure => IsGraphModel && CanEdit;
    /// <summary>
    /// The graph holds at most 150 steps; OpenLibrary and AddNode both check this limit.
    /// </summary>
    public bool CanAddNode => CanEditStructure && (Graph?.Nodes.Count ?? 0) < CanvasMetrics.NodeLimit;
    public bool CanUndo => CanEditStructure && History.CanUndo;
    public bool CanRedo => CanEditStructure && History.CanRedo;

    public void Undo()
    {
        if (!CanUndo || CurrentVersion?.Graph is not { } saved
            || History.Undo(WorkingGraph ?? saved) is not { } graph)
        {
            return;
        }
        ApplyHistoryStep(graph, "Изменение отменено.");
    }

    public void Redo()
    {
        if (!CanRedo || CurrentVersion?.Graph is not { } saved
            || History.Redo(WorkingGraph ?? saved) is not { } graph)
        {
            return;
        }
        ApplyHistoryStep(graph, "Изменение повторено.");
    }

    /// <summary>Шаг из истории обрывает начатые на холсте жесты.</summary>
    private void ApplyHistoryStep(WorkflowGraph graph, string message)
    {
        WorkingGraph = graph;
        ClearSaveState();
        // Gestures are cancelled before pruning, so a drag in progress does not act on a step the
        // history just removed.
        Canvas.CancelGestures();
        Canvas.Prune(CanvasGraph, graph.Stickies);
        CanvasMessage = message;
        Changed();
    }

    public void DismissCanvasMessage() => CanvasMessage = null;
    public void ShowCanvasMessage(string text) => CanvasMessage = text;

    /// <summary>Исходные позиции шагов текущей проекции холста.</summary>
    private Dictionary<string, CanvasPoint> CurrentOrigins
    {
        get
        {
            var origins = new Dictionary<string, CanvasPoint>();
            // With duplicate ids, the first position wins.
            foreach (var node in CanvasGraph.Nodes)
            {
                origins.TryAdd(node.Id, node.Origin);
            }
            return origins;
        }
    }

    /// <summary>Вкладка возможностей чата; <paramref name="connection"/> — из какого шага и порта привести новый шаг.</summary>
    public void OpenLibrary((string Id, string Port)? connection = null)
    {
        if (!CanEditStructure) return;
        if (!CanAddNode)
        {
            CanvasMessage = ScenarioText.NodeLimit;
            return;
        }
        LibraryConnection = connection;
        IsShowingLibrary = true;
        Detached.Run(Library.LoadAsync);
    }

    public void CloseLibrary()
    {
        IsShowingLibrary = false;
        LibraryConnection = null;
    }

    /// <summary>Добавляет шаг из палитры и связывает его с выбранным портом или с концом цепочки.</summary>
    public void AddNode(WorkflowLibraryNode template)
    {
        // The connection is read before CloseLibrary clears it.
        var connection = LibraryConnection;
        CloseLibrary();
        // The limit is checked again because the graph may have grown while the palette was open.
        if (!CanAddNode) return;
        var node = template.MakeNode();
        ChangeGraph(graph =>
        {
            // Without an explicit port, the new step attaches to the terminal step. If there is
            // none, it is added unlinked.
            var source = connection is (var id, _) ? graph.Node(id) : graph.TerminalNode;
            // Returning the same graph makes ChangeGraph a no-op, so a refused add leaves no
            // history entry.
            if (!graph.CanAdd(node)) return graph;
            var next = graph.Add(node);
            if (source is null) return next;
            // A condition step continues from its "else" port by default; any other step continues
            // from "out".
            var port = connection?.Port ?? (source.Kind == "condition" ? "else" : "out");
            return next.Add(new WorkflowLink(source.Id, node.Id, port));
        });
    }

    /// <summary>Начальный шаг не удаляется.</summary>
    public void DeleteNode(string id)
    {
        if (!CanDeleteNode(id))
        {
            return;
        }
        // Pruning runs only when the step was actually removed.
        if (ChangeGraph(graph => graph.Remove([id])))
        {
            Canvas.Prune(CanvasGraph, Stickies);
        }
    }

    /// <summary>То же правило, что <see cref="DeleteNode"/>, — общее для карточки и для Delete с клавиатуры.</summary>
    public bool CanDeleteNode(string id) =>
        CanEditStructure && Graph?.Node(id) is { Kind: not "start" };

    /// <summary>Соединяет два порта: один выход ведёт ровно в один шаг, а вход держит любое число выходов.</summary>
    public bool Connect(string source, string port, string target)
    {
        if (!CanEditStructure || Graph is not { } graph)
        {
            return false;
        }

        if (graph.ConnectionError(source, port, target) is { } error)
        {
            CanvasMessage = error;
            return false;
        }
        // Positions are taken before the change, so Place pins every existing step and a new link
        // does not reshuffle the layout.
        var origins = CurrentOrigins;
        ChangeGraph(current => current.Add(new WorkflowLink(source, target, port)).Place(origins));
        Canvas.Select(target);
        CanvasMessage = "Шаги соединены. Настройте источник данных в настройках шага.";
        Detached.Run(LoadCatalogsAsync);
        return true;
    }

    /// <summary>Перетаскивание линии над недопустимым входом такое же запрещённое, как и один сброс.</summary>
    public bool CanConnect(string source, string port, string target, string? ignoring = null) =>
        Graph is { } graph && graph.ConnectionError(source, port, target, ignoring) is null;

    /// <summary>Убирает связь; <paramref name="message"/> — что сказать на холсте после.</summary>
    public void RemoveLink(string key, string? message = null)
    {
        if (!CanEditStructure)
        {
            return;
        }

        var origins = CurrentOrigins;
        ChangeGraph(graph => graph.RemoveLink(key).Place(origins));
        Canvas.Prune(CanvasGraph, Stickies);
        CanvasMessage = message;
    }

    /// <summary>Перетаскивает конец связи на другой порт или вход. Недопустимый сброс возвращает связь прежней.</summary>
    public void Reroute(string key, string? source = null, string? target = null)
    {
        if (!CanEditStructure || Graph is not { } graph || graph.Link(key) is not { } link)
        {
            return;
        }

        var nextSource = source ?? link.Source;
        var nextTarget = target ?? link.Target;
        // Dropping onto the same ends changes nothing and sets no message.
        if (nextSource == link.Source && nextTarget == link.Target)
        {
            return;
        }

        var port = link.Port;
        // Новый источник: берём первый его порт, куда связь допустима.
        if (source is not null && source != link.Source && graph.Node(source) is { } start)
        {
            var ports = graph.Ports(start);
            port = ports.FirstOrDefault(candidate => graph.ConnectionError(source, candidate, nextTarget, key) is null)
                ?? ports.FirstOrDefault() ?? "out";
        }

        if (graph.ConnectionError(nextSource, port, nextTarget, key) is { } error)
        {
            CanvasMessage = error + " Прежняя связь сохранена.";
            return;
        }

        var origins = CurrentOrigins;
        ChangeGraph(current => current.UpdateLink(key, nextSource, nextTarget, port).Place(origins));
        CanvasMessage = "Связь перенесена. Проверьте источники данных шагов.";
    }

    /// <summary>
    /// Порты ветвления, на которые можно перевесить связь, с подписью и пометкой занятых другими связями.
    /// </summary>
    public IReadOnlyList<(string Port, string Name, bool Taken)> PortOptions(string key)
    {
        if (Graph is not { } graph || graph.Link(key) is not { } link
            || graph.Node(link.Source) is not { Kind: "condition" } source)
        {
            return [];
        }

        // The link's own port is not counted as taken, so its current port stays selectable.
        var taken = graph.Links.Where(item => item.Source == link.Source && item.Key != key)
            .Select(item => item.Port).ToHashSet();
        return [.. graph.Ports(source).Select(port => (port, graph.PortLabel(port, source), taken.Contains(port)))];
    }

    /// <summary>
    /// То же правило, что <see cref="Reroute"/>: на занятый или недопустимый порт связь не переносится.
    /// </summary>
    public void SetPort(string key, string port)
    {
        if (!CanEditStructure || Graph is not { } graph || graph.Link(key) is not { } link || link.Port == port
            || graph.ConnectionError(link.Source, port, link.Target, key) is not null)
        {
            return;
        }

        var origins = CurrentOrigins;
        ChangeGraph(current => current.UpdateLink(key, port: port).Place(origins));
    }

    /// <summary>Закрепляет позиции шагов, перетащенных на холсте.</summary>
    public void MoveNodes(IReadOnlyDictionary<string, CanvasPoint> origins)
    {
        if (!CanEditStructure || origins.Count == 0)
        {
            return;
        }

        // Moved points are merged into the full origin map, so steps that were not dragged stay
        // pinned where they are.
        var all = CurrentOrigins;
        foreach (var (id, point) in origins)
        {
            all[id] = point;
        }
        ChangeGraph(graph => graph.Place(all));
    }

    /// <summary>Раскладка заметок из текущей версии.</summary>
    public IReadOnlyList<WorkflowSticky> Stickies => Graph?.Stickies ?? [];

    /// <summary>
    /// Добавляет заметку с центром в указанной точке. Возвращает её id, <c>null</c> — без правки.
    /// </summary>
    public string? AddSticky(CanvasPoint centeredAt)
    {
        if (!CanEditStructure)
        {
            return null;
        }

        var size = WorkflowSticky.DefaultSize;
        var sticky = new WorkflowSticky(
            new CanvasPoint(centeredAt.X - size.Width / 2, centeredAt.Y - size.Height / 2), Canvas.StickyColor);
        // null is returned when the edit is refused, so no selection points at a sticky that does
        // not exist.
        if (!ChangeGraph(graph => graph with { Stickies = [.. graph.Stickies, sticky] }))
        {
            return null;
        }

        // Свежая заметка берёт фокус: набираешь её текст сразу, не переводя курсор.
        Canvas.SelectSticky(sticky.Id, true);
        return sticky.Id;
    }

    /// <summary>Правка уже применена в холсте: здесь лишь фиксируется.</summary>
    public void UpdateSticky(WorkflowSticky sticky)
    {
        if (!CanEditStructure)
        {
            return;
        }
        ChangeGraph(graph => graph with
        {
            Stickies = [.. graph.Stickies.Select(item => item.Id == sticky.Id ? sticky : item)],
        });
    }

    /// <summary>Забирает выделение у удалённой заметки.</summary>
    public void DeleteSticky(string id)
    {
        if (!CanEditStructure)
        {
            return;
        }
        if (ChangeGraph(graph => graph with { Stickies = [.. graph.Stickies.Where(item => item.Id != id)] }))
        {
            Canvas.Prune(CanvasGraph, Stickies);
        }
    }

    /// <summary>Предупреждение о неподключённых инструментах шага-действия.</summary>
    public string? ToolWarning(string nodeId) =>
        CheckedState?.ToolWarnings.Get(nodeId) is { Count: > 0 } missing
            && Graph?.Node(nodeId)?.Kind == "action"
            ? ScenarioText.ToolWarning(missing.Select(name => Toolsets.Options
                .FirstOrDefault(option => option.Value == name)?.Label ?? name))
            : null;

    /// <summary>Шаги с неподключёнными инструментами по схеме версии, а не по её шагам.</summary>
    public IReadOnlySet<string> WarnedNodeIds =>
        new HashSet<string>((CheckedState?.ToolWarnings.Keys ?? []).Where(id => ToolWarning(id) is not null));

    /// <summary>Снять с публикации можно, когда опубликованную схему разрешено править.</summary>
    public bool ShowsUnpublish => IsPublishedEditing;

    public async Task UnpublishAsync()
    {
        if (!ShowsUnpublish || IsUnpublishing)
        {
            return;
        }
        IsUnpublishing = true;
        UnpublishError = null;
        try
        {
            await context.Services.Workflows.UnpublishAsync(ScenarioId);
            IsConfirmingUnpublish = false;
            var fresh = await Fresh();
            if (fresh is not null)
            {
                // The draft, history and base are saved before Detail is replaced, because
                // GraphDraft and IsDirty are recomputed against the fresh version.
                var were = WorkingGraph;
                var wereHistory = History.Copy();
                var wereBase = BaseVersionId;
                Detail = Loadable<WorkflowDetail>.Loaded(fresh);
                // Несохранённые правки переживают снятие с публикации, если сервер оставил ту же версию.
                if (were is not null && fresh.Version?.Id == wereBase)
                {
                    WorkingGraph = were;
                    History = wereHistory;
                }
                else
                {
                    ResetDrafts();
                }
                Canvas.Prune(CanvasGraph, Stickies);
            }
            onChanged();
        }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error))
            {
                return;
            }
            var rejected = WorkflowRefusal.FromError(error);
            UnpublishError = (rejected is not null ? ScenarioStrings.NonEmptyText(rejected.Message) : null)
                ?? "Операция не выполнена. Повторите попытку.";
        }
        finally
        {
            IsUnpublishing = false;
        }
    }

    /// <summary>Вернуть можно предыдущее сохранённое состояние со схемой.</summary>
    public bool CanRestore(WorkflowVersion version) =>
        version.Graph is not null && version.Id != CurrentVersion?.Id
        && CanManage && !IsSaving && !IsBusyOnServer && ScenarioMode switch
        {
            GraphMode.Draft => true,
            GraphMode.Published => Scenario?.CanPublish == true,
            _ => false,
        };

    public void RequestRestore(string id)
    {
        if (Versions.FirstOrDefault(version => version.Id == id) is not { } version || !CanRestore(version))
        {
            return;
        }
        RestoreError = null;
        RestoreTarget = version;
    }

    public void CancelRestore()
    {
        // While a restore is running, the target stays set so its result or error lands in the
        // same dialog.
        if (IsRestoring)
        {
            // Возврат идёт: окно закрыть нельзя, иначе потом появится результат операции, которую пользователь отменил.
            return;
        }
        RestoreTarget = null;
        RestoreError = null;
    }

    public string RestoreMessage => IsDirty
        ? "Текущая схема останется в истории. Если выбранная схема не пройдёт проверку, воркфлоу перейдёт в черновик. При возврате несохранённые правки в редакторе будут потеряны."
        : "Текущая схема останется в истории. Если выбранная схема не пройдёт проверку, воркфлоу перейдёт в черновик.";

    public async Task RestoreAsync()
    {
        if (RestoreTarget is not { } target || IsRestoring)
        {
            return;
        }
        IsRestoring = true;
        RestoreError = null;
        try
        {
            // The restore result is the fresh detail, so no separate refetch happens. Drafts are
            // dropped and the canvas always starts over for the new version.
            var fresh = await context.Services.Workflows.RestoreAsync(ScenarioId, target.Id);
            RestoreTarget = null;
            // Новая версия — выбранное прошлое не указывает больше ни на что свежее.
            Detail = Loadable<WorkflowDetail>.Loaded(fresh);
            SelectedVersionId = null;
            refusal = null;
            ResetDrafts();
            RemountCanvas();
            Tab = ScenarioTab.Schema;
            onChanged();
        }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error))
            {
                return;
            }
            var rejected = WorkflowRefusal.FromError(error);
            RestoreError = (rejected is not null ? ScenarioStrings.NonEmptyText(rejected.Message) : null)
                ?? "Не удалось вернуть это состояние. Повторите попытку.";
        }
        finally
        {
            IsRestoring = false;
        }
    }

    public void OpenVersion(string id)
    {
        RequestLeave(() =>
        {
            if (Detail.Value is null || !Detail.Value.Versions.Any(version => version.Id == id))
            {
                return;
            }
            // Choosing the current version clears the selection instead of storing its id.
            var value = id == CurrentVersion?.Id ? null : id;
            // Та же версия — холст не переставляется заново.
            var changed = value != SelectedVersionId;
            SelectedVersionId = value;
            ResetDrafts();
            if (changed)
            {
                RemountCanvas();
            }
            Tab = ScenarioTab.Schema;
        });
    }

    /// <summary>Вкладка запусков; кнопка из уведомления и навигатор зовут её так же, как обычный клик по вкладке.</summary>
    public void OpenRuns() => SelectTab(ScenarioTab.Runs);

    /// <summary>Уход с вкладки «Схема» спрашивает про изменения, а не выбрасывает их молча.</summary>
    public void RequestLeave(Action action)
    {
        // Without unsaved edits, the action runs at once and no dialog is shown.
        if (!IsDirty)
        {
            action();
            return;
        }

        // Only one action waits at a time; a newer request replaces the older one.
        pendingLeave = action;
        IsConfirmingLeave = true;
    }

    /// <summary>Сохранение прошло — уходим туда, куда вели изначально.</summary>
    public async Task SaveAndLeaveAsync()
    {
        // If saving fails, the dialog and the pending action stay, so the user can retry or
        // discard.
        if (!await SaveAsync())
        {
            return;
        }
        FinishLeave();
    }

    public void DiscardAndLeave()
    {
        // Discarding is refused while a save is in flight, since the save would then reset drafts
        // a second time.
        if (IsSaving)
        {
            return;
        }
        SelectedVersionId = null;
        ResetDrafts();
        Canvas.Prune(CanvasGraph);
        FinishLeave();
    }

    public void Stay()
    {
        pendingLeave = null;
        IsConfirmingLeave = false;
    }

    private void FinishLeave()
    {
        // The state is cleared before the action runs, so an action that opens a new leave request
        // is not wiped out afterwards.
        var action = pendingLeave;
        pendingLeave = null;
        IsConfirmingLeave = false;
        action?.Invoke();
    }

    private Action? pendingLeave;

    /// <summary>Сопровождающий текст окна: почему именно не сохранили.</summary>
    public string LeaveMessage => HasConflict
        ? "Другой пользователь сохранил изменения. Перезапишите текущую схему своими правками или загрузите её с сервера."
        : SaveError is null ? "Сохранить изменения перед переходом?" : "Не удалось сохранить изменения";

    private CancellationTokenSource? savedTimer;
    private CancellationTokenSource? toolCheck;
    private bool areCatalogsLoaded;

}
