/*
 * Implements five projects-related API interfaces from in-memory fixtures, so UI states can be
 * shown without a server. Every public call goes through Respond, which uses the constructor's
 * Mode to return the fixture, an empty variant, a 503 ApiException, or an hour-long wait that only
 * cancellation ends. Lookups by id go through ProjectById, WorkspaceById and RunnerById over
 * static fixture lists, and unknown ids fall back to a default fixture instead of failing. The
 * fixtures are static properties whose initializers read one another, so their textual order
 * matters. Relative timestamps are built by Ago from the fixed Now.
 */
using Zenvivia.Core;
using Zenvivia.Core.Projects;

namespace Zenvivia.UI.Projects;

/// <summary>
/// C#-бэкенд для design harness. Он не ходит в сеть и отдаёт фикстуры проектов,
/// workspace, раннеров и сервисов. Пустой, failing и hanging варианты
/// показывают соответствующие состояния UI.
/// </summary>
public sealed class DemoBackend : IProjectsApi, IProjectFilesApi, IProjectChatsApi, IKnowledgeApi, INeurocodeApi
{
    /// <summary>Какой вариант демо отдаёт бэкенд.</summary>
    public enum Mode
    {
        /// <summary>
        /// Every call returns its fixture at once, through the default branch of Respond.
        /// </summary>
        Normal,
        /// <summary>
        /// Collection calls return their empty variant, while single-object calls still return
        /// their fixture, because the two-argument Respond passes the value as its own empty.
        /// </summary>
        Empty,
        /// <summary>Любой вызов падает с ошибкой сервера.</summary>
        Failing,
        /// <summary>Сервер не отвечает.</summary>
        Hanging,
        /// <summary>Раннер демо недоступен.</summary>
        ExecutorDown
    }

    /// <summary>
    /// Set once in the constructor, so one instance keeps the same behaviour for every call; a
    /// different variant needs a new DemoBackend.
    /// </summary>
    private readonly Mode mode;

    /// <summary>
    /// Omitting the argument gives Mode.Normal.
    /// </summary>
    public DemoBackend(Mode mode = Mode.Normal) => this.mode = mode;

    /// <summary>
    /// Builds a new ProjectsServices on each read, passing this same instance for all five API
    /// roles, plus FeatureAccessAsync as a delegate, so they all share one mode.
    /// </summary>
    public ProjectsServices Services => new(
        this,
        this,
        this,
        this,
        this,
        FeatureAccessAsync);

    /// <summary>Время демо: фиксированный момент, чтобы относительные даты
    /// не плавали между запусками харнесса.</summary>
    public static DateTimeOffset Now { get; } = DateTimeOffset.FromUnixTimeSeconds(1_795_500_000L);

    /// <summary>
    /// A fresh ModelEnvironment is built on every read, but its clock delegate always returns the
    /// fixed Now, so dates computed by the model agree with the Ago-based fixtures.
    /// </summary>
    public static ModelEnvironment Environment => new() { Now = () => Now };

    /// <summary>
    /// Single point where the mode is applied: value is the normal fixture and empty is what
    /// Mode.Empty returns, so callers choose which shape counts as empty for their endpoint.
    /// </summary>
    private async Task<T> Respond<T>(T value, T empty, CancellationToken cancellation)
    {
        switch (mode)
        {
            case Mode.Empty:
                return empty;
            // Because the method is async, the exception is stored in the returned task and
            // surfaces when the caller awaits it, not at the call itself.
            case Mode.Failing:
                throw new ApiException(new ServerError(
                    503, "Сервер временно недоступен (код 503). Повторите попытку позже.", null, null, null));
            case Mode.Hanging:
                // Only the caller's token ends the hour early; Task.Delay then throws
                // OperationCanceledException, so a cancelled hanging call never returns value.
                await Task.Delay(TimeSpan.FromHours(1), cancellation).ConfigureAwait(false);
                return value;
            default:
                return value;
        }
    }

    /// <summary>
    /// For single-object endpoints the fixture doubles as the empty value, so Mode.Empty behaves
    /// like Normal for them.
    /// </summary>
    private Task<T> Respond<T>(T value, CancellationToken cancellation) =>
        Respond(value, value, cancellation);

    /// <summary>
    /// Reuses the generic path with a throwaway bool, so void operations still fail or hang in
    /// those modes and otherwise complete.
    /// </summary>
    private Task Respond(CancellationToken cancellation) => Respond(true, cancellation);

    /// <summary>
    /// An unknown id yields Contracts rather than null, so DetailAsync and UpdateAsync always have
    /// a project to work with.
    /// </summary>
    private static Project ProjectById(string id) =>
        Projects.FirstOrDefault(summary => summary.Id == id)?.Project ?? Contracts;

    /// <summary>
    /// An unknown id yields SiteWorkspace, which is why WorkspaceAsync, UpdateWorkspaceAsync and
    /// StopWorkspaceAsync never fail on lookup.
    /// </summary>
    private static Workspace WorkspaceById(string id) =>
        Workspaces.FirstOrDefault(summary => summary.Id == id)?.Workspace ?? SiteWorkspace;

    /// <summary>
    /// Unlike the project and workspace lookups this one returns null; each caller supplies its own
    /// fallback runner.
    /// </summary>
    private static Runner? RunnerById(string id) => Runners.FirstOrDefault(runner => runner.Id == id);

    /// <summary>
    /// Mode.Empty returns an empty array instead of the three project summaries.
    /// </summary>
    public Task<IReadOnlyList<ProjectSummary>> ListAsync(CancellationToken cancellation = default) =>
        Respond(Projects, Array.Empty<ProjectSummary>(), cancellation);

    /// <summary>
    /// The detail's files and knowledge depend on which project the id resolves to; see Detail.
    /// </summary>
    public Task<ProjectDetail> DetailAsync(string projectId, CancellationToken cancellation = default) =>
        Respond(Detail(ProjectById(projectId)), cancellation);

    /// <summary>
    /// Every created project gets the same id and the fixed Now as its update time, so creating
    /// twice returns two projects with one id.
    /// </summary>
    public Task<Project> CreateAsync(
        string name, string description, string instructions, CancellationToken cancellation = default) =>
        Respond(new Project("p-new", name)
        {
            Description = description,
            Instructions = instructions,
            UpdatedAt = Now
        }, cancellation);

    /// <summary>
    /// Applying is called on the static fixture returned by ProjectById; the patched project is
    /// what the caller receives.
    /// </summary>
    public Task<Project> UpdateAsync(
        string projectId, ProjectPatch patch, CancellationToken cancellation = default) =>
        Respond(ProjectById(projectId).Applying(patch), cancellation);

    public Task DeleteAsync(string id, CancellationToken cancellation = default) =>
        Respond(cancellation);

    /// <summary>
    /// Explicit implementation because INeurocodeApi declares a ChatsAsync with the same signature.
    /// Only page 1 of Contracts has chats; page 2 or any other project returns empty, which gives
    /// pagination a clear end.
    /// </summary>
    Task<IReadOnlyList<ProjectChat>> IProjectsApi.ChatsAsync(
        string projectId, int page, CancellationToken cancellation) =>
        Respond(
            page == 1 && projectId == Contracts.Id ? ProjectChats : Array.Empty<ProjectChat>(),
            Array.Empty<ProjectChat>(),
            cancellation);

    /// <summary>
    /// The returned file keeps the caller's fileId but has a fixed name, size 120 and the Now
    /// timestamp.
    /// </summary>
    public Task<ProjectFile> AttachFileAsync(
        string projectId, string fileId, CancellationToken cancellation = default) =>
        Respond(new ProjectFile(fileId, "Новый файл.txt", 120, Now), cancellation);

    public Task DetachFileAsync(string projectId, string fileId, CancellationToken cancellation = default) =>
        Respond(cancellation);

    /// <summary>
    /// Returns the fixed Grants list for every project id.
    /// </summary>
    public Task<IReadOnlyList<AccessGrant>> AccessAsync(
        string projectId, CancellationToken cancellation = default) =>
        Respond(Grants, Array.Empty<AccessGrant>(), cancellation);

    /// <summary>
    /// The empty variant builds a candidates object with both lists empty rather than returning
    /// null.
    /// </summary>
    public Task<AccessCandidates> AccessCandidatesAsync(
        string projectId, CancellationToken cancellation = default) =>
        Respond(Candidates, new AccessCandidates { Users = [], Companies = [] }, cancellation);

    /// <summary>
    /// The change is not applied; the caller always gets the same two grants back.
    /// </summary>
    public Task<IReadOnlyList<AccessGrant>> GrantAsync(
        string projectId, AccessChange change, CancellationToken cancellation = default) =>
        Respond(Grants, cancellation);

    public Task<IReadOnlyList<AccessGrant>> GrantBatchAsync(
        string projectId, IReadOnlyList<AccessChange> changes, CancellationToken cancellation = default) =>
        Respond(Grants, cancellation);

    /// <summary>
    /// Filters a new list by subject id alone; revoking u-ivan leaves only the company grant. The
    /// as cast makes T infer as IReadOnlyList&lt;AccessGrant&gt; instead of
    /// List&lt;AccessGrant&gt;, matching the return type.
    /// </summary>
    public Task<IReadOnlyList<AccessGrant>> RevokeAsync(
        string projectId,
        AccessSubjectType subjectType,
        string subjectId,
        CancellationToken cancellation = default) =>
        Respond(
            Grants.Where(grant => grant.SubjectId != subjectId).ToList() as IReadOnlyList<AccessGrant>,
            cancellation);

    /// <summary>
    /// Every upload gets the same id f-new and keeps the caller's file name.
    /// </summary>
    public Task<UploadedFile> UploadAsync(
        string fileName, string contentType, byte[] data, CancellationToken cancellation = default) =>
        Respond(new UploadedFile("f-new", fileName), cancellation);

    /// <summary>
    /// The u8 literal is UTF-8 bytes and ToArray copies them, so each call gets its own array
    /// regardless of fileId.
    /// </summary>
    public Task<byte[]> ContentAsync(string fileId, CancellationToken cancellation = default) =>
        Respond("Демо-содержимое файла."u8.ToArray(), cancellation);

    public Task RenameAsync(string chatId, string title, CancellationToken cancellation = default) =>
        Respond(cancellation);

    /// <summary>
    /// Always reports true as the new pin state, however many times a chat is toggled.
    /// </summary>
    public Task<bool> TogglePinAsync(string chatId, CancellationToken cancellation = default) =>
        Respond(true, cancellation);

    public Task<IReadOnlyList<KnowledgeCollection>> CollectionsAsync(CancellationToken cancellation = default) =>
        Respond(Collections, Array.Empty<KnowledgeCollection>(), cancellation);

    public Task<SessionUser> CurrentUserAsync(CancellationToken cancellation = default) =>
        Respond(new SessionUser("u-me", "me@example.ru", "Я"), cancellation);

    /// <summary>
    /// Also passed as the delegate inside Services, so feature checks go through the same mode
    /// handling.
    /// </summary>
    public Task<FeatureAccess> FeatureAccessAsync(CancellationToken cancellation = default) =>
        Respond(Access, cancellation);

    public Task<FeatureFlags> FeatureFlagsAsync(CancellationToken cancellation = default) =>
        Respond(new FeatureFlags(), cancellation);

    /// <summary>
    /// ExecutorDown falls through to the default branch of Respond, so this endpoint is the only
    /// place that mode changes a result: it swaps in BrokenCapabilities.
    /// </summary>
    public Task<CodeCapabilities> CapabilitiesAsync(CancellationToken cancellation = default) =>
        Respond(
            mode == Mode.ExecutorDown ? BrokenCapabilities : Capabilities,
            cancellation);

    public Task<IReadOnlyList<WorkspaceSummary>> WorkspacesAsync(CancellationToken cancellation = default) =>
        Respond(Workspaces, Array.Empty<WorkspaceSummary>(), cancellation);

    /// <summary>
    /// Unknown ids resolve to SiteWorkspace; the detail is built with isRunning false.
    /// </summary>
    public Task<WorkspaceDetail> WorkspaceAsync(string id, CancellationToken cancellation = default) =>
        Respond(WorkspaceDetail(WorkspaceById(id)), cancellation);

    /// <summary>
    /// The new workspace copies name, project and runner from the form and always gets id w-new.
    /// </summary>
    public Task<Workspace> CreateWorkspaceAsync(
        WorkspaceForm form, CancellationToken cancellation = default) =>
        Respond(new Workspace("w-new", form.Name)
        {
            ProjectId = form.ProjectId,
            RunnerId = form.RunnerId
        }, cancellation);

    public Task<Workspace> UpdateWorkspaceAsync(
        string id, WorkspacePatch patch, CancellationToken cancellation = default) =>
        Respond(WorkspaceById(id), cancellation);

    public Task DeleteWorkspaceAsync(string id, CancellationToken cancellation = default) =>
        Respond(cancellation);

    /// <summary>
    /// The with expression copies the fixture, so the static workspace keeps its status and every
    /// stop starts again from the original.
    /// </summary>
    public Task<Workspace> StopWorkspaceAsync(string id, CancellationToken cancellation = default) =>
        Respond(WorkspaceById(id) with { Status = "hibernated" }, cancellation);

    /// <summary>
    /// Explicit implementation for the workspace chat list; only page 1 of SiteWorkspace returns
    /// WorkspaceChats, any other workspace or page is empty.
    /// </summary>
    Task<IReadOnlyList<ProjectChat>> INeurocodeApi.ChatsAsync(
        string workspaceId, int page, CancellationToken cancellation) =>
        Respond(
            page == 1 && workspaceId == SiteWorkspace.Id ? WorkspaceChats :
                Array.Empty<ProjectChat>(),
            Array.Empty<ProjectChat>(),
            cancellation);

    /// <summary>
    /// Tasks exist only for SiteWorkspace; BotWorkspace and unknown ids get an empty list.
    /// </summary>
    public Task<IReadOnlyList<WorkspaceTask>> TasksAsync(
        string workspaceId, CancellationToken cancellation = default) =>
        Respond(
            workspaceId == SiteWorkspace.Id ? SiteTasks : Array.Empty<WorkspaceTask>(),
            Array.Empty<WorkspaceTask>(),
            cancellation);

    public Task<WorkspaceResources> ResourcesAsync(
        string workspaceId, CancellationToken cancellation = default) =>
        Respond(Resources, cancellation);

    public Task<IReadOnlyList<ResourceChoice>> SkillCatalogAsync(
        CancellationToken cancellation = default) =>
        Respond(SkillCatalog, Array.Empty<ResourceChoice>(), cancellation);

    public Task<IReadOnlyList<ResourceChoice>> ToolsetCatalogAsync(
        CancellationToken cancellation = default) =>
        Respond(ToolsetCatalog, Array.Empty<ResourceChoice>(), cancellation);

    /// <summary>
    /// Paths are looked up exactly in Tree; a path with no key, such as src/api, gives an empty
    /// FileTree just like Mode.Empty.
    /// </summary>
    public Task<FileTree> TreeAsync(
        string workspaceId, string path, CancellationToken cancellation = default) =>
        Respond(Tree.GetValueOrDefault(path) ?? new FileTree(), new FileTree(), cancellation);

    /// <summary>
    /// Whatever the path, Text is the whole FileText and TotalChars is its length; Offset echoes
    /// the request.
    /// </summary>
    public Task<FilePage> ReadFileAsync(
        string workspaceId, string path, int offset, int limit,
        CancellationToken cancellation = default) =>
        Respond(new FilePage
        {
            Text = FileText,
            TotalChars = FileText.Length,
            Offset = offset
        }, cancellation);

    public Task WriteFileAsync(
        string workspaceId, string path, string content, CancellationToken cancellation = default) =>
        Respond(cancellation);

    public Task<WorkspaceDiff> DiffAsync(string workspaceId, CancellationToken cancellation = default) =>
        Respond(Diff, new WorkspaceDiff(), cancellation);

    /// <summary>
    /// Every command gets the same successful result: exit code 0, stdout ok and 12 ms.
    /// </summary>
    public Task<ExecResult> ExecAsync(
        string workspaceId, string command, string directory, int timeout,
        CancellationToken cancellation = default) =>
        Respond(new ExecResult { ExitCode = 0, Stdout = "ok\n", DurationMs = 12 }, cancellation);

    /// <summary>
    /// Services are listed only for SiteWorkspace; other ids get an empty list.
    /// </summary>
    public Task<IReadOnlyList<ProjectService>> ServicesAsync(
        string workspaceId, CancellationToken cancellation = default) =>
        Respond(
            workspaceId == SiteWorkspace.Id ? ProjectServices : Array.Empty<ProjectService>(),
            Array.Empty<ProjectService>(),
            cancellation);

    /// <summary>
    /// Returns the site's four services for any workspace and compose file.
    /// </summary>
    public Task<IReadOnlyList<ProjectService>> StartServicesAsync(
        string workspaceId, string composeFile, CancellationToken cancellation = default) =>
        Respond(ProjectServices, cancellation);

    public Task StopServicesAsync(string workspaceId, CancellationToken cancellation = default) =>
        Respond(cancellation);

    /// <summary>
    /// The same log text comes back for every workspace, service and tail value; Mode.Empty returns
    /// an empty string.
    /// </summary>
    public Task<string> ServiceLogsAsync(
        string workspaceId, string service, int tail, CancellationToken cancellation = default) =>
        Respond(Logs, "", cancellation);

    public Task<IReadOnlyList<Runner>> RunnersAsync(CancellationToken cancellation = default) =>
        Respond(Runners, Array.Empty<Runner>(), cancellation);

    /// <summary>
    /// Unknown ids resolve to BuiltInRunner, the same fallback CheckRunnerAsync uses.
    /// </summary>
    public Task<Runner> RunnerAsync(string id, CancellationToken cancellation = default) =>
        Respond(RunnerById(id) ?? BuiltInRunner, cancellation);

    /// <summary>
    /// Address-based runners keep the form's BaseUrl; id r-new is shared with the SSH overload.
    /// </summary>
    public Task<Runner> CreateRunnerAsync(
        RunnerAddressForm form, CancellationToken cancellation = default) =>
        Respond(new Runner("r-new", form.Name) { BaseUrl = form.BaseUrl }, cancellation);

    /// <summary>
    /// SSH-created runners come back as managed with provisioning running and status unknown, and
    /// no BaseUrl is set.
    /// </summary>
    public Task<Runner> CreateRunnerAsync(
        RunnerSshForm form, CancellationToken cancellation = default) =>
        Respond(new Runner("r-new", form.Name)
        {
            Status = "unknown",
            ProvisionStatus = "running",
            IsManaged = true
        }, cancellation);

    public Task DeleteRunnerAsync(string id, CancellationToken cancellation = default) =>
        Respond(cancellation);

    public Task<Runner> CheckRunnerAsync(string id, CancellationToken cancellation = default) =>
        Respond(RunnerById(id) ?? BuiltInRunner, cancellation);

    /// <summary>
    /// Falls back to StagingRunner, whose provisioning failed, and returns a copy reset to running
    /// with an empty log; the static fixture keeps its failed log.
    /// </summary>
    public Task<Runner> ProvisionRunnerAsync(string id, CancellationToken cancellation = default) =>
        Respond(
            (RunnerById(id) ?? StagingRunner) with
            {
                ProvisionStatus = "running",
                ProvisionLog = Array.Empty<ProvisionStep>()
            },
            cancellation);

    // MARK: - Фикстуры

    public static ProjectDetail Detail(Project project)
    {
        // Contracts gets all three files and its knowledge entry.
        if (project.Id == Contracts.Id) return new ProjectDetail(project) { Files = Files, Knowledge = Knowledge };
        // Analytics gets the first two files (f-1 and f-2), no knowledge, reader access and an
        // owner, matching its summary in Projects.
        if (project.Id == Analytics.Id)
            return new ProjectDetail(project)
            {
                Files = Files.Take(2).ToList(),
                Knowledge = Array.Empty<ProjectKnowledge>(),
                AccessLevel = ProjectAccessLevel.Reader,
                Owner = Owner
            };
        // Any other project, such as Site, gets a detail with only the project set.
        return new ProjectDetail(project);
    }

    /// <summary>
    /// Builds the detail from the runner fixtures: the runner is found through EffectiveRunnerId,
    /// and ServicesEnabled is false when no runner matches.
    /// </summary>
    public static WorkspaceDetail WorkspaceDetail(Workspace workspace, bool isRunning = false)
    {
        // For SiteWorkspace this finds OfficeRunner via r-office, so the site detail reports
        // services enabled.
        var runner = Runners.FirstOrDefault(runner => runner.Id == workspace.EffectiveRunnerId);
        // TaskCount 3 and 5 and LastTask mirror the values in Workspaces, so changing one means
        // changing the other.
        var isSite = workspace.Id == SiteWorkspace.Id;
        return new WorkspaceDetail(workspace)
        {
            LastTask = isSite ? SiteTasks[1] : null,
            TaskCount = isSite ? 3 : 5,
            IsRunning = isRunning,
            Runner = runner,
            ServicesEnabled = runner?.ServicesEnabled ?? false
        };
    }

    /// <summary>
    /// Counts back from the fixed Now; for example Ago(3600) is one hour before Now and
    /// Ago(259_200) is three days before it.
    /// </summary>
    private static DateTimeOffset Ago(double seconds) => Now.AddSeconds(-seconds);

    /// <summary>Сид читается как многострочный литерал; значение проверки — LF.</summary>
    private static string Lines(string text) => text.ReplaceLineEndings("\n");

    // --- Проекты ---

    public static ProjectOwner Owner { get; } = new("u-anna", "Анна Крылова", "krylova@example.ru");

    /// <summary>
    /// Ago(2100) puts its update 35 minutes before Now. Its kb-templates id matches both the
    /// Knowledge entry and a collection in Collections. As the ProjectById fallback it also stands
    /// in for unknown ids.
    /// </summary>
    public static Project Contracts { get; } = new("p-contracts", "Договоры с подрядчиками")
    {
        Description = "Проверка договоров и подготовка замечаний для юристов",
        Instructions = "Ты — юрист по договорной работе. Проверяй договоры на риски для заказчика, " +
            "ссылайся на пункты и предлагай формулировки правок. Отвечай кратко, списком.",
        UsesMemory = true,
        KnowledgeIds = new[] { "kb-templates" },
        WebSearch = false,
        UpdatedAt = Ago(2100)
    };

    public static Project Site { get; } = new("p-site", "Сайт клиники")
    {
        Description = "Лендинг, запись на приём и личный кабинет пациента",
        Instructions = "",
        UsesMemory = true,
        KnowledgeIds = Array.Empty<string>(),
        WebSearch = true,
        UpdatedAt = Ago(18_000)
    };

    public static Project Analytics { get; } = new("p-analytics", "Аналитика продаж")
    {
        Description = "Еженедельные сводки по регионам",
        Instructions = "Готовь сводки по продажам в виде таблиц.",
        UpdatedAt = Ago(259_200)
    };

    /// <summary>
    /// FileCount values agree with Detail: 3 for Contracts, 2 for Analytics and 0 for Site. These
    /// initializers read Contracts, Site, Analytics and Owner, so those must stay above this list.
    /// </summary>
    public static IReadOnlyList<ProjectSummary> Projects { get; } = new[]
    {
        new ProjectSummary(Contracts) { ChatCount = 12, FileCount = 3 },
        new ProjectSummary(Site) { ChatCount = 7, FileCount = 0 },
        new ProjectSummary(Analytics) { ChatCount = 4, FileCount = 2, AccessLevel = ProjectAccessLevel.Reader, Owner = Owner }
    };

    /// <summary>
    /// Timestamps are nine, six and two days before Now; Detail takes the first two for Analytics.
    /// </summary>
    public static IReadOnlyList<ProjectFile> Files { get; } = new[]
    {
        new ProjectFile("f-1", "Типовой договор подряда.docx", 184_320, Ago(777_600)),
        new ProjectFile("f-2", "Реестр подрядчиков 2026.xlsx", 52_480, Ago(518_400)),
        new ProjectFile("f-3", "Замечания юристов.md", 3_210, Ago(172_800))
    };

    public static IReadOnlyList<ProjectKnowledge> Knowledge { get; } = new[]
    {
        new ProjectKnowledge("kb-templates", "Шаблоны договоров", "Актуальные редакции", 18)
    };

    /// <summary>
    /// ParentId builds a one-level tree: kb-legal is a folder holding two collections, and kb-faq
    /// sits at the top level.
    /// </summary>
    public static IReadOnlyList<KnowledgeCollection> Collections { get; } = new[]
    {
        new KnowledgeCollection("kb-legal", "Юридический отдел", IsFolder: true),
        new KnowledgeCollection("kb-templates", "Шаблоны договоров", ParentId: "kb-legal"),
        new KnowledgeCollection("kb-regulations", "Регламенты закупок", ParentId: "kb-legal"),
        new KnowledgeCollection("kb-faq", "Ответы поддержки")
    };

    /// <summary>
    /// All four chats belong to Contracts; c-1 is pinned and updated two hours ago, and c-3 is
    /// read-only and carries another user's name.
    /// </summary>
    public static IReadOnlyList<ProjectChat> ProjectChats { get; } = new[]
    {
        new ProjectChat("c-1", "Проверка договора с «СтройМонтаж»")
        {
            // Contracts must be initialized above this list, since static initializers run in
            // textual order.
            IsPinned = true, UpdatedAt = Ago(7200), ProjectId = Contracts.Id
        },
        new ProjectChat("c-2", "Сравнение редакций пункта 4.2") { UpdatedAt = Ago(93_600), ProjectId = Contracts.Id },
        new ProjectChat("c-3", "Штрафные санкции: что допустимо")
        {
            UpdatedAt = Ago(259_200), UserName = "Иван Соколов", IsReadOnly = true, ProjectId = Contracts.Id
        },
        new ProjectChat("c-4", "Протокол разногласий, черновик") { UpdatedAt = Ago(518_400), ProjectId = Contracts.Id }
    };

    // --- Раннер и код ---

    public static Runner BuiltInRunner { get; } = new("default", "Встроенное облако")
    {
        Kind = "microvm",
        BaseUrl = "https://runner.cloud.example",
        Status = "online",
        LastSeenAt = Ago(40),
        SlotsTotal = 16,
        SlotsFree = 11,
        UpdatedAt = Ago(40),
        IsShared = true,
        ServicesEnabled = false
    };

    /// <summary>
    /// The only runner here that sets ServicesEnabled to true; SiteWorkspace points at it, which
    /// enables services in the site detail.
    /// </summary>
    public static Runner OfficeRunner { get; } = new("r-office", "Сервер в офисе")
    {
        Kind = "docker",
        BaseUrl = "https://vm.example.ru:8090",
        Status = "online",
        LastSeenAt = Ago(90),
        SlotsTotal = 4,
        SlotsFree = 3,
        ProvisionStatus = "done",
        UpdatedAt = Ago(90),
        IsShared = false,
        IsManaged = true,
        ServicesEnabled = true
    };

    /// <summary>
    /// Provisioning failed at its last step, which carries the build output; ProvisionRunnerAsync
    /// uses this runner as its fallback.
    /// </summary>
    public static Runner StagingRunner { get; } = new("r-staging", "Стенд разработки")
    {
        Kind = "docker",
        BaseUrl = "https://10.20.0.14:8090",
        Status = "unknown",
        ProvisionStatus = "failed",
        ProvisionLog = new[]
        {
            new ProvisionStep("connect", "done"),
            new ProvisionStep("sudo", "done"),
            new ProvisionStep("docker", "done"),
            new ProvisionStep("upload", "done"),
            new ProvisionStep("build", "failed", Lines("""
                Step 7/12 : RUN pip install -r requirements.txt
                ERROR: Could not find a version that satisfies the requirement uvloop==0.21.9
                The command '/bin/sh -c pip install -r requirements.txt' returned a non-zero code: 1
                """))
        },
        UpdatedAt = Ago(3600),
        IsShared = false,
        IsManaged = true
    };

    /// <summary>
    /// Offline with a last error and last seen nine days before Now.
    /// </summary>
    public static Runner OldRunner { get; } = new("r-old", "Старая ВМ")
    {
        Kind = "docker",
        BaseUrl = "https://old.example.ru:8090",
        Status = "offline",
        LastError = "раннер не отвечает: соединение отклонено",
        LastSeenAt = Ago(777_600),
        SlotsTotal = 2,
        UpdatedAt = Ago(777_600),
        IsShared = false
    };

    /// <summary>
    /// Searched by RunnerById and WorkspaceDetail; a runner missing from this list can't be found
    /// by id.
    /// </summary>
    public static IReadOnlyList<Runner> Runners { get; } =
        new[] { BuiltInRunner, OfficeRunner, StagingRunner, OldRunner };

    /// <summary>
    /// Differs from BrokenCapabilities only in the executor status.
    /// </summary>
    public static CodeCapabilities Capabilities { get; } = new()
    {
        IsEnabled = true,
        Executor = new ExecutorStatus(true, ""),
        CanAddRunners = true
    };

    /// <summary>
    /// Returned instead of Capabilities only in Mode.ExecutorDown.
    /// </summary>
    public static CodeCapabilities BrokenCapabilities { get; } = new()
    {
        IsEnabled = true,
        Executor = new ExecutorStatus(false, "раннер недоступен"),
        CanAddRunners = true
    };

    /// <summary>
    /// Both dictionaries use ordinal comparison, so feature and permission keys must match case
    /// exactly.
    /// </summary>
    public static FeatureAccess Access { get; } = new()
    {
        Features = new Dictionary<string, FeatureDecision>(StringComparer.Ordinal)
        {
            ["neurocode"] = new(true)
        },
        Permissions = new Dictionary<string, FeatureDecision>(StringComparer.Ordinal)
        {
            ["projects.create"] = new(true)
        }
    };

    // --- Workspace и файлы ---

    public static Workspace SiteWorkspace { get; } = new("w-site", "Сервер в офисе · Сайт клиники")
    {
        ProjectId = Site.Id,
        Description = "Фронтенд и API записи на приём",
        RepoUrl = "https://gt.example.ru/clinic/site.git",
        RepoBranch = "develop",
        RunnerId = OfficeRunner.Id,
        Instructions = "Стек: React, TypeScript, FastAPI.\nПроверки: npm test и pytest -q.",
        SkillIds = new[] { "docx" },
        Status = "ready",
        DiskBytes = 734_003_200,
        UpdatedAt = Ago(18_000)
    };

    /// <summary>
    /// It has no ProjectId or RunnerId, and no id-based branch matches it, so its tasks, chats and
    /// services come back empty.
    /// </summary>
    public static Workspace BotWorkspace { get; } = new("w-bot", "Телеграм-бот поддержки")
    {
        Description = "Бот отвечает на частые вопросы клиентов",
        RepoUrl = "git@gt.example.ru:support/bot.git",
        RepoBranch = "main",
        Status = "hibernated",
        DiskBytes = 96_468_992,
        UpdatedAt = Ago(172_800)
    };

    /// <summary>
    /// Index 1 (t-2, done) is the LastTask used by both Workspaces and WorkspaceDetail, so
    /// reordering this array changes both. ChatIds point at entries in WorkspaceChats.
    /// </summary>
    public static IReadOnlyList<WorkspaceTask> SiteTasks { get; } = new[]
    {
        new WorkspaceTask("t-3")
        {
            ChatId = "wc-1",
            Status = "running",
            ChangedFiles = new[] { "src/pages/Booking.tsx", "src/api/booking.ts" }
        },
        new WorkspaceTask("t-2")
        {
            ChatId = "wc-2", Status = "done", ChangedFiles = new[] { "tests/test_schedule.py" }
        },
        new WorkspaceTask("t-1") { ChatId = "wc-3", Status = "awaiting_user" }
    };

    /// <summary>
    /// Must stay below SiteTasks, which it indexes during static initialization.
    /// </summary>
    public static IReadOnlyList<WorkspaceSummary> Workspaces { get; } = new[]
    {
        new WorkspaceSummary(SiteWorkspace) { TaskCount = 3, LastTask = SiteTasks[1] },
        new WorkspaceSummary(BotWorkspace) { TaskCount = 5 }
    };

    /// <summary>
    /// Each chat carries both the Site project id and the SiteWorkspace id; the list is returned
    /// only for page 1 of that workspace.
    /// </summary>
    public static IReadOnlyList<ProjectChat> WorkspaceChats { get; } = new[]
    {
        new ProjectChat("wc-1", "Форма записи на приём")
        {
            IsPinned = true, UpdatedAt = Ago(240), ProjectId = Site.Id, WorkspaceId = SiteWorkspace.Id
        },
        new ProjectChat("wc-2", "Починить тесты расписания")
        {
            UpdatedAt = Ago(90_000), ProjectId = Site.Id, WorkspaceId = SiteWorkspace.Id
        },
        new ProjectChat("wc-3", "Обновление зависимостей")
        {
            UpdatedAt = Ago(259_200), ProjectId = Site.Id, WorkspaceId = SiteWorkspace.Id
        }
    };

    /// <summary>
    /// Returned for every workspace. Skills are marked all-selected while toolsets are not, and the
    /// Jira toolset is flagged unavailable with an error text.
    /// </summary>
    public static WorkspaceResources Resources { get; } = new()
    {
        Skills = new[] { "Документы Word", "Таблицы Excel", "Презентации" },
        Toolsets = new[]
        {
            new ResourceToolset("mcp:gitlab") { Title = "GitLab", Description = "Репозитории и задачи", ToolsCount = 14 },
            new ResourceToolset("mcp:jira") { Title = "Jira", IsAvailable = false, Error = "сервер интеграции не ответил" }
        },
        AllSkills = true,
        AllToolsets = false
    };

    /// <summary>
    /// The docx id matches SiteWorkspace.SkillIds, so that skill resolves from this catalog.
    /// </summary>
    public static IReadOnlyList<ResourceChoice> SkillCatalog { get; } = new[]
    {
        new ResourceChoice("docx", "Документы Word", "Создание и правка документов .docx"),
        new ResourceChoice("xlsx", "Таблицы Excel", "Расчёты и сводные таблицы"),
        new ResourceChoice("pptx", "Презентации", "Слайды по материалам проекта")
    };

    public static IReadOnlyList<ResourceChoice> ToolsetCatalog { get; } = new[]
    {
        new ResourceChoice("mcp:gitlab", "GitLab", "Репозитории и задачи"),
        new ResourceChoice("mcp:jira", "Jira", "Задачи и спринты")
    };

    /// <summary>
    /// Keys are directory paths relative to the root, which is the empty string, and each entry's
    /// name is its full path, so a dir entry's name is the key for its children. Lookups use
    /// ordinal comparison, so they are case-sensitive. Directories without a key read as empty
    /// through TreeAsync.
    /// </summary>
    public static IReadOnlyDictionary<string, FileTree> Tree { get; } =
        new Dictionary<string, FileTree>(StringComparer.Ordinal)
        {
            [""] = new FileTree(new[]
            {
                new TreeEntry("node_modules", "dir"),
                new TreeEntry("src", "dir"),
                new TreeEntry("tests", "dir"),
                new TreeEntry("docker-compose.yml", "file", 612),
                new TreeEntry("package.json", "file", 1480),
                new TreeEntry("README.md", "file", 2304)
            }),
            ["src"] = new FileTree(new[]
            {
                new TreeEntry("src/api", "dir"),
                new TreeEntry("src/pages", "dir"),
                new TreeEntry("src/main.tsx", "file", 742)
            }),
            ["src/pages"] = new FileTree(new[]
            {
                new TreeEntry("src/pages/Booking.tsx", "file", 3870),
                new TreeEntry("src/pages/Home.tsx", "file", 2115)
            }),
            ["tests"] = new FileTree()
        };

    /// <summary>
    /// Lines normalizes the raw literal to LF, so FileText.Length, which ReadFileAsync reports as
    /// TotalChars, does not depend on the source file's line endings.
    /// </summary>
    public static string FileText { get; } = Lines("""
        import { useState } from 'react';

        import { createBooking } from '../api/booking';

        /** Форма записи на приём: врач, дата и контакт пациента. */
        export default function Booking() {
          const [doctor, setDoctor] = useState('');
          const [date, setDate] = useState('');
          const [phone, setPhone] = useState('');
          const [sent, setSent] = useState(false);

          const submit = async () => {
            await createBooking({ doctor, date, phone });
            setSent(true);
          };

          return sent ? <p>Заявка принята. Мы перезвоним для подтверждения.</p> : <BookingForm onSubmit={submit} />;
        }
        """);

    /// <summary>
    /// Three files are listed but the patch text has hunks for only two; public/logo.png appears
    /// only in Files. Mode.Empty returns a new WorkspaceDiff instead.
    /// </summary>
    public static WorkspaceDiff Diff { get; } = new()
    {
        HasGit = true,
        Files = new[]
        {
            new DiffFile("src/api/booking.ts", "added"),
            new DiffFile("src/pages/Booking.tsx", "modified"),
            new DiffFile("public/logo.png", "modified")
        },
        Diff = Lines("""
            diff --git a/src/api/booking.ts b/src/api/booking.ts
            new file mode 100644
            index 0000000..4f2a1c9
            --- /dev/null
            +++ b/src/api/booking.ts
            @@ -0,0 +1,6 @@
            +import { api } from './client';
            +
            +export type Booking = { doctor: string; date: string; phone: string };
            +
            +export const createBooking = (booking: Booking) =>
            +  api.post('/bookings', booking);
            diff --git a/src/pages/Booking.tsx b/src/pages/Booking.tsx
            index 81c3d02..b7e55aa 100644
            --- a/src/pages/Booking.tsx
            +++ b/src/pages/Booking.tsx
            @@ -8,9 +8,11 @@ export default function Booking() {
               const [date, setDate] = useState('');
               const [phone, setPhone] = useState('');
            -  const [sent] = useState(false);
            +  const [sent, setSent] = useState(false);

            -  const submit = () => console.log(doctor, date, phone);
            +  const submit = async () => {
            +    await createBooking({ doctor, date, phone });
            +    setSent(true);
            +  };

               return sent ? <p>Заявка принята.</p> : <BookingForm onSubmit={submit} />;
             }

            """)
    };

    // --- Терминал и сервисы ---

    public static IReadOnlyList<TerminalEntry> Terminal { get; } = new[]
    {
        new TerminalEntry(1, "git status --short --branch", "/work")
        {
            // The first entry succeeds with exit code 0, and the second fails with exit code 1 and
            // a Stderr text, so the fixture holds both outcomes.
            Result = new ExecResult
            {
                ExitCode = 0,
                Stdout = "## develop...origin/develop\n M src/pages/Booking.tsx\n?? src/api/booking.ts\n",
                DurationMs = 184
            }
        },
        new TerminalEntry(2, "npm test -- booking", "/work")
        {
            Result = new ExecResult
            {
                ExitCode = 1,
                Stdout = "FAIL  src/pages/Booking.test.tsx\n  ✕ отправляет заявку (41 ms)\n\nTests: 1 failed, 3 passed, 4 total\n",
                Stderr = "npm ERR! Test failed. See above for more details.\n",
                DurationMs = 5320
            }
        }
    };

    /// <summary>
    /// Web and api map host ports 18080 and 18000 to container ports 80 and 8000; db reports health
    /// without ports, and worker has exited.
    /// </summary>
    public static IReadOnlyList<ProjectService> ProjectServices { get; } = new[]
    {
        new ProjectService("site-web-1", "web")
        {
            State = "running",
            Status = "Up 2 hours (healthy)",
            Health = "healthy",
            Ports = new[] { new ServicePort(18080, 80, "tcp", "http://vm.example.ru:18080") }
        },
        new ProjectService("site-api-1", "api")
        {
            State = "running",
            Status = "Up 2 hours",
            Ports = new[] { new ServicePort(18000, 8000, "tcp", "http://vm.example.ru:18000") }
        },
        new ProjectService("site-db-1", "db") { State = "running", Status = "Up 2 hours (healthy)", Health = "healthy" },
        new ProjectService("site-worker-1", "worker") { State = "exited", Status = "Exited (1) 12 minutes ago" }
    };

    /// <summary>
    /// Each line is prefixed with its service name, and the worker lines hold a traceback that
    /// matches the exited worker in ProjectServices.
    /// </summary>
    public static string Logs { get; } = Lines("""
        web-1     | 2026/11/24 09:12:01 [notice] 1#1: start worker processes
        api-1     | INFO:     Uvicorn running on http://0.0.0.0:8000 (Press CTRL+C to quit)
        api-1     | INFO:     10.0.0.4:51820 - "GET /bookings HTTP/1.1" 200 OK
        db-1      | LOG:  database system is ready to accept connections
        worker-1  | Traceback (most recent call last):
        worker-1  |   File "/app/worker.py", line 18, in <module>
        worker-1  |     queue.connect(settings.BROKER_URL)
        worker-1  | ConnectionRefusedError: [Errno 111] Connection refused
        api-1     | INFO:     10.0.0.4:51822 - "POST /bookings HTTP/1.1" 201 Created
        """);

    /// <summary>
    /// Calls WorkspaceDetail during static initialization, so Runners, SiteTasks and both
    /// workspaces must be declared above it. The site group is titled with its project's name, and
    /// the bot group, which has no project, with its own name.
    /// </summary>
    public static IReadOnlyList<ServiceGroup> ServiceGroups { get; } = new[]
    {
        new ServiceGroup(SiteWorkspace, Site.Name)
        {
            Detail = WorkspaceDetail(SiteWorkspace),
            Services = ProjectServices
        },
        new ServiceGroup(BotWorkspace, BotWorkspace.Name)
        {
            Detail = WorkspaceDetail(BotWorkspace),
            Services = Array.Empty<ProjectService>()
        }
    };

    /// <summary>
    /// One user grant and one company grant; the company id t-legal matches a company in
    /// Candidates.
    /// </summary>
    public static IReadOnlyList<AccessGrant> Grants { get; } = new[]
    {
        new AccessGrant(AccessSubjectType.User, "u-ivan", "Иван Соколов", AccessGrantLevel.Editor),
        new AccessGrant(AccessSubjectType.Company, "t-legal", "Юридический отдел", AccessGrantLevel.Reader)
    };

    /// <summary>
    /// Users link to companies through TeamIds that hold company ids, and companies have no email.
    /// </summary>
    public static AccessCandidates Candidates { get; } = new()
    {
        Users = new[]
        {
            new AccessCandidate("u-ivan", "Иван Соколов", "sokolov@example.ru") { TeamIds = new[] { "t-legal" } },
            new AccessCandidate("u-olga", "Ольга Белова", "belova@example.ru") { TeamIds = new[] { "t-legal" } },
            new AccessCandidate("u-pavel", "Павел Орлов", "orlov@example.ru") { TeamIds = new[] { "t-sales" } },
            new AccessCandidate("u-maria", "Мария Левина", "levina@example.ru") { TeamIds = new[] { "t-sales" } }
        },
        Companies = new[]
        {
            new AccessCandidate("t-legal", "Юридический отдел", null),
            new AccessCandidate("t-sales", "Отдел продаж", null)
        }
    };
}
