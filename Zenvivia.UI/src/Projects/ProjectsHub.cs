using Zenvivia.Core;
using Zenvivia.Core.Projects;

namespace Zenvivia.UI.Projects;

// Вьюмодель раздела проектов.
//
// Собственное состояние раздела лежит в одном месте. Его может читать и окно, и правая колонка,
// без ссылки на само окно. Страницы получают хаб и Navigate.
public sealed class ProjectsHub : ProjectsObservable
{
    private CodeCapabilities? capabilities;
    private FeatureAccess? access;
    private bool isLoading;
    private bool hasLoaded;
    private string? loadError;
    private string? runnersError;
    private bool isLoadingRunners;
    private Notice? notice;
    private List<ProjectSummary> projects = new();
    private List<WorkspaceSummary> workspaces = new();
    private List<Runner> runners = new();

    // Обработчики задает окно. Хаб на окно не ссылается, иначе между типами был бы цикл.
    public Action<string> OnOpenChat { get; set; } = _ => { };

    public Action<ProjectChatContext> OnNewChat { get; set; } = _ => { };

    public Action<Destination> Navigate { get; set; } = _ => { };

    // Автоимена при создании должны учитывать строки, уже созданные, но ответ гейтвея еще не дошел.
    public HashSet<string> UnconfirmedCreations { get; } = new(StringComparer.Ordinal);

    public ProjectsHub(ProjectsServices services, ModelEnvironment environment)
    {
        Services = services;
        Environment = environment;
        Root = this;
        Tree = new(this);
    }

    // Среда - аргументом, а не из ApplicationView.Current: вьюмодели без визуального контекста
    // (тесты, headless-сборка) не могут обращаться к окну напрямую.
    public ProjectsServices Services { get; }

    public ModelEnvironment Environment { get; }

    // Пути устройства, разрешенные на момент сборки сервисов. Не наблюдаемы.
    public DeviceFolders? DeviceFolders { get; set; }

    // Дерево раздела.
    public ProjectsTree Tree { get; }

    // Данные раздела только для чтения: менять их можно лишь через методы хаба.
    public IReadOnlyList<ProjectSummary> Projects => projects;

    public IReadOnlyList<WorkspaceSummary> Workspaces => workspaces;

    public IReadOnlyList<Runner> Runners => runners;

    public CodeCapabilities? Capabilities
    {
        get => capabilities;
        private set => Change(ref capabilities, value);
    }

    public FeatureAccess? Access
    {
        get => access;
        private set => Change(ref access, value);
    }

    public bool IsLoading
    {
        get => isLoading;
        private set => Change(ref isLoading, value);
    }

    public bool HasLoaded
    {
        get => hasLoaded;
        private set => Change(ref hasLoaded, value);
    }

    public string? LoadError
    {
        get => loadError;
        private set => Change(ref loadError, value);
    }

    public string? RunnersError
    {
        get => runnersError;
        private set => Change(ref runnersError, value);
    }

    public bool IsLoadingRunners
    {
        get => isLoadingRunners;
        private set => Change(ref isLoadingRunners, value);
    }

    // Наблюдаемое: смена уведомления сообщает об изменении раздела.
    public Notice? Notice
    {
        get => notice;
        set
        {
            // Reference comparison: showing a different but equal notice instance still raises a
            // change.
            if (ReferenceEquals(notice, value))
            {
                return;
            }

            notice = value;
            Changed();
        }
    }

    public bool IsClosed { get; private set; }

    // Закрытый хаб отключает обработчики окна: он больше не ведет навигацию и не открывает чаты.
    internal void Close()
    {
        IsClosed = true;
        // Handlers become no-ops, so calls after closing are silently dropped.
        OnOpenChat = _ => { };
        OnNewChat = _ => { };
        Navigate = _ => { };
    }

    public event Action? Pulsed;

    internal void Pulse()
    {
        if (!IsClosed)
        {
            Pulsed?.Invoke();
        }
    }

    /// <summary>
    /// Stays false until capabilities load. A missing access record or key does not block it.
    /// </summary>
    public bool IsCodeEnabled => Capabilities?.IsEnabled == true && !IsDenied(Access?.Features, "neurocode");

    /// <summary>
    /// Allowed until access says otherwise, including before the first load.
    /// </summary>
    public bool CanCreateProject => !IsDenied(Access?.Permissions, "projects.create");

    public bool CanAddRunners => Capabilities?.CanAddRunners == true;

    // Запрещено, только если решение по ключу есть и оно не действует.
    private static bool IsDenied(IReadOnlyDictionary<string, FeatureDecision>? decisions, string key) => decisions is not null && decisions.TryGetValue(key, out var value) && !value.Effective;

    public IReadOnlyList<WorkspaceSummary> LinkedWorkspaces(string projectId)
    {
        if (!IsCodeEnabled)
        {
            return [];
        }

        // Returns a new copy each call, so the result does not track later edits.
        return [.. workspaces.Where(summary => summary.Workspace.ProjectId == projectId)];
    }

    // Название - только из загруженного каталога: никаких сурогатов из обрывка идентификатора.
    public string? ProjectName(string? id) => id is null ? null : projects.FirstOrDefault(summary => summary.Id == id)?.Project.Name;

    // Доступ, возможности и проекты грузятся параллельно; пространства и раннеры - только при включенном коде.
    public async Task ReloadAsync()
    {
        // Overlapping calls are dropped, not queued: a reload already running returns at once and
        // the caller's await ends before fresh data arrives.
        if (IsLoading)
        {
            return;
        }

        IsLoading = true;
        try
        {
            // All three requests start before the first await, so they run at the same time. A
            // failed access or capabilities request keeps the previous value.
            var accessTask = Attempt.Of(() => Services.FeatureAccess(CancellationToken.None));
            var capabilitiesTask = Attempt.Of(() => Services.Code.CapabilitiesAsync());
            var projectsTask = Attempt.Of(() => Services.Projects.ListAsync());
            if ((await accessTask).TryGet(out var access))
            {
                Access = access;
            }

            if ((await capabilitiesTask).TryGet(out var capabilities))
            {
                Capabilities = capabilities;
            }

            string? failure = null;
            var outcome = await projectsTask;
            if (outcome.TryGet(out var list))
            {
                SetProjects(list);
            }
            else
            {
                failure = ProjectsFailures.FailureText(outcome.Error, "Часть проектов не удалось загрузить.");
            }

            // Checked only after access and capabilities are awaited, so the gate uses this
            // round's values where they arrived.
            if (IsCodeEnabled)
            {
                var workspacesTask = Attempt.Of(() => Services.Code.WorkspacesAsync());
                var runnersTask = Attempt.Of(() => Services.Code.RunnersAsync());
                if ((await workspacesTask).TryGet(out var loadedWorkspaces))
                {
                    SetWorkspaces(loadedWorkspaces);
                }
                else
                {
                    // With ??=, a projects failure text set above wins over this generic one.
                    failure ??= "Часть проектов не удалось загрузить.";
                }

                Apply(await runnersTask);
            }
            else
            {
                // Код выключен: пространства и раннеры не грузятся и не показываются.
                SetWorkspaces([]);
                SetRunners([]);
            }

            LoadError = failure;
        }
        finally
        {
            IsLoading = false;
            // Set even when loading failed, so the view can tell "never loaded" apart from "loaded
            // with an error".
            HasLoaded = true;
        }
    }

    // Дешевая перезагрузка каталога: только проекты и пространства, без раннеров.
    public async Task ReloadCatalogAsync()
    {
        var projectsTask = Attempt.Of(() => Services.Projects.ListAsync());
        // Uses whatever IsCodeEnabled holds now, since capabilities and access are not refreshed
        // here. Failures leave the old lists and never touch LoadError.
        if (IsCodeEnabled && (await Attempt.Of(() => Services.Code.WorkspacesAsync())).TryGet(out var list))
        {
            SetWorkspaces(list);
        }

        if ((await projectsTask).TryGet(out var projects))
        {
            SetProjects(projects);
        }
    }

    public async Task ReloadMachinesAsync()
    {
        if (IsLoadingRunners)
        {
            return;
        }

        IsLoadingRunners = true;
        try
        {
            // Runs regardless of IsCodeEnabled. Only runner failures reach RunnersError; a failed
            // workspaces request keeps the old list.
            var capabilitiesTask = Attempt.Of(() => Services.Code.CapabilitiesAsync());
            var runnersTask = Attempt.Of(() => Services.Code.RunnersAsync());
            var workspacesTask = Attempt.Of(() => Services.Code.WorkspacesAsync());
            if ((await capabilitiesTask).TryGet(out var capabilities))
            {
                Capabilities = capabilities;
            }

            if ((await workspacesTask).TryGet(out var workspaces))
            {
                SetWorkspaces(workspaces);
            }

            Apply(await runnersTask);
        }
        finally
        {
            IsLoadingRunners = false;
        }
    }

    private void Apply(Attempt<IReadOnlyList<Runner>> result)
    {
        // On failure the previous runners stay listed next to the new error, and the error clears
        // only on the next success.
        if (result.TryGet(out var runners))
        {
            SetRunners(runners);
            RunnersError = null;
        }
        else
        {
            RunnersError = ProjectsFailures.FailureText(result.Error, "Не удалось загрузить раннеры.");
        }
    }

    // Список заменяется целиком, новой копией.
    private void SetProjects(IEnumerable<ProjectSummary> value)
    {
        // The copy keeps later in-place edits by Insert or Replace from reaching the caller's
        // sequence.
        projects = [.. value];
        Changed();
    }

    private void SetWorkspaces(IEnumerable<WorkspaceSummary> value)
    {
        workspaces = [.. value];
        Changed();
    }

    private void SetRunners(IEnumerable<Runner> value)
    {
        runners = [.. value];
        Changed();
    }

    // Ответы сервера на действия правят списки на месте, без полной перезагрузки.
    public void Insert(Project project)
    {
        // Removing first makes a repeated reply for the same id move the project to the top
        // instead of listing it twice.
        projects.RemoveAll(summary => summary.Id == project.Id);
        projects.Insert(0, new(project));
        Changed();
    }

    public void Replace(Project project)
    {
        var index = projects.FindIndex(summary => summary.Id == project.Id);
        // An unknown id is ignored. Only Project is swapped, and the rest of the summary stays.
        if (index < 0)
        {
            return;
        }

        projects[index] = projects[index] with
        {
            Project = project
        };

        Changed();
    }

    public void RemoveProject(string projectId)
    {
        projects.RemoveAll(summary => summary.Id == projectId);
        // Changed is raised even when no entry had that id.
        Changed();
    }

    public void Replace(Workspace workspace)
    {
        var index = workspaces.FindIndex(summary => summary.Id == workspace.Id);
        if (index >= 0)
        {
            // When == reports the stored workspace equal, no change is raised. An unknown id is
            // added at the front.
            if (workspaces[index].Workspace == workspace)
            {
                return;
            }

            workspaces[index] = workspaces[index] with
            {
                Workspace = workspace
            };
        }
        else
        {
            workspaces.Insert(0, new(workspace));
        }

        Changed();
    }

    public void RemoveWorkspace(string workspaceId)
    {
        workspaces.RemoveAll(summary => summary.Id == workspaceId);
        Changed();
    }

    // Заменяет раннер с тем же идентификатором или добавляет новый в конец.
    public void Replace(Runner runner)
    {
        var index = runners.FindIndex(item => item.Id == runner.Id);
        if (index >= 0)
        {
            if (runners[index] == runner)
            {
                return;
            }

            runners[index] = runner;
        }
        else
        {
            // Unlike workspaces, a new runner goes to the end.
            runners.Add(runner);
        }

        Changed();
    }

    public void RemoveRunner(string runnerId)
    {
        runners.RemoveAll(item => item.Id == runnerId);
        Changed();
    }

    public void Show(Notice notice) => Notice = notice;

    public void DismissNotice(Guid? id = null)
    {
        // Without an id, whatever is shown is dismissed. With an id, a dismissal aimed at an
        // earlier notice leaves a newer one in place.
        if (id is null || Notice?.Id == id)
        {
            Notice = null;
        }
    }

    // Навигация: страницы зовут хаб, а не обработчики окна.
    public void Back() => Navigate(new Destination.Back());

    public void BackToCatalog() => Navigate(new Destination.Catalog());

    public void OpenProject(string id, ProjectTab tab = ProjectTab.Chats) => Navigate(new Destination.Project(id, tab));

    public void OpenWorkspace(string id, WorkspaceTab tab = WorkspaceTab.Chats) => Navigate(new Destination.Workspace(id, tab));

    public void OpenMachines() => Navigate(new Destination.Machines());

    // Единственный вход в сервисные формы: пункт в левом браузере и ярлыки со страниц зовут один метод.
    // Группа кодирована в цель.
    public void OpenServices() => Navigate(new Destination.Services());

    public void OpenService(ServiceGroup group, string? service = null) => Navigate(new Destination.Service(group, service));

    // Для тестов: задает состояние раздела без загрузки.
    public void Seed(
        IReadOnlyList<ProjectSummary>? projects = null,
        IReadOnlyList<WorkspaceSummary>? workspaces = null,
        IReadOnlyList<Runner>? runners = null,
        CodeCapabilities? capabilities = null,
        FeatureAccess? access = null,
        string? loadError = null,
        bool hasLoaded = true)
    {
        // Fields are assigned directly and one Changed follows at the end. The property setters
        // above still raise their own changes.
        this.projects = [.. projects ?? []];
        this.workspaces = [.. workspaces ?? []];
        this.runners = [.. runners ?? []];
        Capabilities = capabilities;
        Access = access;
        LoadError = loadError;
        HasLoaded = hasLoaded;
        Changed();
    }
}
