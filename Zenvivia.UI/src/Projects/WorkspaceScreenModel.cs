/*
 * Loads one workspace's detail, chats, tasks and connected resources from the code API, exposes
 * them as observable properties, and copies changes into the shared hub. ReloadAsync fetches the
 * detail first and loads chats and resources in parallel only when that fetch succeeds. WatchAsync
 * then polls, passing each fresh detail through Apply, which refreshes files, diff and chats once
 * a running agent stops. The settings tab edits a draft that is compared with a baseline
 * workspace. The resulting patch decides whether settings are dirty, blocks tab switches and
 * leaving while they are, and is sent on save after a conflict check against a fresh server copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenvivia.Core.Projects;

namespace Zenvivia.UI.Projects;

public sealed class WorkspaceScreenModel : ProjectsObservable
{
    private WorkspaceTab currentTab;

    private WorkspaceSheet sheet;

    private WorkspaceDetail detail;

    private bool isLoading;

    private string loadError;

    private IReadOnlyList<ProjectChat> chats = [];

    private IReadOnlyList<WorkspaceTask> tasks = [];

    private bool isLoadingChats;

    private string chatsError;

    /// <summary>
    /// Id of the chat with a rename, pin or delete in flight. TogglePinAsync refuses to start while
    /// any id is set, so only one pin toggle runs at a time.
    /// </summary>
    private string busyChatId;

    private string chatTitleText = "";

    private WorkspaceResources resources;

    private string resourcesError;

    /// <summary>
    /// Set from ProjectsFailures.IsClientFailure when a resource load fails.
    /// </summary>
    private bool resourcesUnsupported;

    private WorkspaceSettingsDraft draft;

    /// <summary>
    /// Workspace the draft is compared against. While it is null, SettingsPatch is empty and
    /// nothing counts as dirty. It is set by Apply only while the draft is clean, and by
    /// ResetSettings, a successful save and Seed.
    /// </summary>
    private Workspace baseline;

    private bool isSavingSettings;

    private string settingsError;

    /// <summary>
    /// Null means not loaded yet. LoadCatalogAsync treats a non-null skill catalog as already
    /// loaded and skips unless forced.
    /// </summary>
    private IReadOnlyList<ResourceChoice> skillCatalog;

    private IReadOnlyList<ResourceChoice> toolsetCatalog;

    private string catalogError;

    private bool catalogUnsupported;

    private bool isLoadingCatalog;

    private bool isStopping;

    private string sheetError;

    private bool isSubmitting;

    public string WorkspaceId { get; }

    public ProjectsHub Hub { get; }

    public WorkspaceTab Tab
    {
        get => currentTab;
        private set => Change(ref currentTab, value);
    }

    public WorkspaceSheet? Sheet
    {
        get => sheet;
        set => Change(ref sheet, value);
    }

    public WorkspaceDetail? Detail
    {
        get => detail;
        private set => Change(ref detail, value);
    }

    public bool IsLoading
    {
        get => isLoading;
        private set => Change(ref isLoading, value);
    }

    public string? LoadError
    {
        get => loadError;
        private set => Change(ref loadError, value);
    }

    public IReadOnlyList<ProjectChat> Chats
    {
        get => chats;
        private set => Change(ref chats, value);
    }

    public IReadOnlyList<WorkspaceTask> Tasks
    {
        get => tasks;
        private set => Change(ref tasks, value);
    }

    public bool IsLoadingChats
    {
        get => isLoadingChats;
        private set => Change(ref isLoadingChats, value);
    }

    public string? ChatsError
    {
        get => chatsError;
        private set => Change(ref chatsError, value);
    }

    public string? BusyChatId
    {
        get => busyChatId;
        private set => Change(ref busyChatId, value);
    }

    public string ChatTitleText
    {
        get => chatTitleText;
        set => Change(ref chatTitleText, value);
    }

    public WorkspaceResources? Resources
    {
        get => resources;
        private set => Change(ref resources, value);
    }

    public string? ResourcesError
    {
        get => resourcesError;
        private set => Change(ref resourcesError, value);
    }

    public bool ResourcesUnsupported
    {
        get => resourcesUnsupported;
        private set => Change(ref resourcesUnsupported, value);
    }

    public WorkspaceSettingsDraft? Draft
    {
        get => draft;
        private set => Change(ref draft, value);
    }

    public bool IsSavingSettings
    {
        get => isSavingSettings;
        private set => Change(ref isSavingSettings, value);
    }

    public string? SettingsError
    {
        get => settingsError;
        private set => Change(ref settingsError, value);
    }

    public IReadOnlyList<ResourceChoice>? SkillCatalog
    {
        get => skillCatalog;
        private set => Change(ref skillCatalog, value);
    }

    public IReadOnlyList<ResourceChoice>? ToolsetCatalog
    {
        get => toolsetCatalog;
        private set => Change(ref toolsetCatalog, value);
    }

    public string? CatalogError
    {
        get => catalogError;
        private set => Change(ref catalogError, value);
    }

    public bool CatalogUnsupported
    {
        get => catalogUnsupported;
        private set => Change(ref catalogUnsupported, value);
    }

    public bool IsLoadingCatalog
    {
        get => isLoadingCatalog;
        private set => Change(ref isLoadingCatalog, value);
    }

    public bool IsStopping
    {
        get => isStopping;
        private set => Change(ref isStopping, value);
    }

    public string? SheetError
    {
        get => sheetError;
        private set => Change(ref sheetError, value);
    }

    public bool IsSubmitting
    {
        get => isSubmitting;
        private set => Change(ref isSubmitting, value);
    }

    public WorkspaceFilesModel Files { get; }

    public WorkspaceDiffModel Diff { get; }

    public WorkspaceTerminalModel Terminal { get; }

    public WorkspaceServicesModel Services { get; }

    private INeurocodeApi Code => Hub.Services.Code;

    public Workspace? Workspace => Detail?.Workspace;

    /// <summary>
    /// Before the detail arrives, the name comes from the hub's workspace summary with the same id,
    /// then from a fixed placeholder.
    /// </summary>
    public string Title => Workspace?.Name ?? Hub.Workspaces.FirstOrDefault(summary => summary.Id == WorkspaceId)?.Workspace.Name ?? "Проект";

    public string? Subtitle => Detail is null ? null : WorkspaceRules.StatusText(Detail);

    public bool IsTaskRunning => Detail?.IsTaskRunning ?? false;

    public string? ProjectId
    {
        get
        {
            string? id = Workspace?.ProjectId;
            // The id is returned only when the hub lists a project with it. For example, a
            // workspace pointing at project "p1" while Hub.Projects lacks "p1" yields null, and
            // StartNewChat then passes null.
            return id is not null && Hub.Projects.Any(summary => summary.Id == id) ? id : null;
        }
    }

    /// <summary>
    /// Recomputed from Tasks on every read.
    /// </summary>
    public IReadOnlyDictionary<string, WorkspaceTask> LatestTasks => WorkspaceRules.LatestTaskByChat(Tasks);

    public WorkspaceScreenModel(string workspaceId, ProjectsHub hub, WorkspaceTab tab = WorkspaceTab.Chats)
    {
        WorkspaceId = workspaceId;
        Hub = hub;
        Root = hub;
        Tab = tab;
        Files = new WorkspaceFilesModel(workspaceId, hub);
        Diff = new WorkspaceDiffModel(workspaceId, hub);
        Terminal = new WorkspaceTerminalModel(workspaceId, hub);
        Services = new WorkspaceServicesModel(workspaceId, hub, "", "Сервисы запущены", "Сервисы остановлены");
    }

    public async Task LoadAsync()
    {
        // Skips when a detail already exists or a load is in flight, so repeated calls do not
        // duplicate the first fetch. Use ReloadAsync to force a refetch.
        if (Detail is not null || IsLoading)
        {
            return;
        }

        await ReloadAsync();
    }

    /// <summary>
    /// The first appearance loads everything. Later appearances only refresh chats and tasks.
    /// </summary>
    public async Task AppearAsync()
    {
        if (Detail is null)
        {
            await LoadAsync();
        }
        else
        {
            await ReloadChatsAsync();
        }
    }

    public async Task ReloadAsync()
    {
        // The loading flag is raised only for the very first load, so a refresh keeps the existing
        // content visible.
        IsLoading = Detail is null;

        try
        {
            try
            {
                WorkspaceDetail value = await Code.WorkspaceAsync(WorkspaceId);
                Apply(value);
                LoadError = null;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // The error text is set only when nothing has loaded yet. On a failed refresh the
                // old detail stays and LoadError is left as it was.
                if (Detail is null)
                {
                    LoadError = ProjectsFailures.FailureText(error, "Не удалось загрузить проект. Проверьте соединение и повторите.");
                }
                // Returning here still runs the outer finally, so IsLoading is cleared.
                return;
            }

            // Both tasks are started before either is awaited, so chat history and resources load
            // concurrently.
            Task history = ReloadChatsAsync();
            Task resources = LoadResourcesAsync();
            await history;
            await resources;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void Apply(WorkspaceDetail value)
    {
        // Captured before Detail is replaced so a running-to-stopped transition can be detected.
        bool wasRunning = Detail?.IsRunning == true;
        // Dirtiness is measured against the current baseline before anything changes. With unsaved
        // edits, both draft and baseline are kept, so a poll does not overwrite the user's work.
        bool keepDraft = IsSettingsDirty;
        Detail = value;
        Hub.Replace(value.Workspace);
        Files.IsAgentRunning = value.IsRunning;
        if (!keepDraft)
        {
            baseline = value.Workspace;
            Draft = WorkspaceSettingsDraft.From(value.Workspace);
        }
        if (wasRunning && !value.IsRunning)
        {
            // Not awaited, so Apply stays synchronous and the caller, including the polling loop,
            // continues immediately.
            _ = RefreshAfterTaskAsync();
        }
    }

    private async Task RefreshAfterTaskAsync()
    {
        await Files.RefreshAsync();
        // The diff is reloaded only if it had been loaded before.
        if (Diff.HasLoaded)
        {
            await Diff.LoadAsync();
        }
        await ReloadChatsAsync();
    }

    /// <summary>
    /// Pushes the current chats into the hub tree under this workspace's catalog reference. It is
    /// called after a successful chat reload, rename, pin toggle and delete.
    /// </summary>
    private void SyncTree() => Hub.Tree.Store(
        Chats.Select(chat => new Conversation(chat, WorkspaceId)),
        CatalogReference.Workspace(WorkspaceId));

    /// <summary>
    /// Wraps chats in Conversation to reuse its ordering, then unwraps them back to ProjectChat.
    /// </summary>
    private IReadOnlyList<ProjectChat> Sorted(IEnumerable<ProjectChat> chats) =>
        [.. Conversation.Sorted(chats.Select(chat => new Conversation(chat, WorkspaceId))).Select(item => item.Chat)];

    public async Task ReloadChatsAsync()
    {
        // The spinner shows only while the list is empty. A non-empty list stays on screen during
        // refresh.
        IsLoadingChats = Chats.Count == 0;
        
        try
        {
            // Both requests start before either is awaited. Attempt.Of captures a failure instead
            // of throwing, and AllChatsAsync walks the pages through the supplied callback.
            Task<Attempt<IReadOnlyList<ProjectChat>>> chatsTask = Attempt.Of(() => ProjectHistory.AllChatsAsync(
                page => Code.ChatsAsync(WorkspaceId, page)));
            Task<Attempt<IReadOnlyList<WorkspaceTask>>> tasksTask = Attempt.Of(() => Code.TasksAsync(WorkspaceId));
            if ((await chatsTask).TryGet(out IReadOnlyList<ProjectChat>? value))
            {
                Chats = Sorted(value);
                ChatsError = null;
                SyncTree();
            }
            else
            {
                // With no chats loaded yet, the first message is used. Otherwise the
                // partial-history message is shown and the previous list is kept.
                ChatsError = Chats.Count == 0 ? "Не удалось загрузить чаты проекта." : "Часть истории не загружена.";
            }
            // A failed task fetch is ignored and the previous Tasks remain.
            if ((await tasksTask).TryGet(out IReadOnlyList<WorkspaceTask>? tasks))
            {
                Tasks = tasks;
            }
        }
        finally
        {
            IsLoadingChats = false;
        }
    }

    public async Task LoadResourcesAsync()
    {
        try
        {
            WorkspaceResources resources = await Code.ResourcesAsync(WorkspaceId);
            Resources = resources;
            ResourcesError = null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Resources keeps its previous value on failure. Only the error text and the
            // unsupported flag change.
            ResourcesUnsupported = ProjectsFailures.IsClientFailure(error);
            ResourcesError = "Не удалось загрузить подключённые ресурсы.";
        }
    }

    /// <summary>
    /// Polls until the token is cancelled, waiting 5 seconds between rounds while a task runs and
    /// 15 seconds otherwise. A failed fetch yields null and is skipped, so a transient error leaves
    /// state unchanged and the loop continues.
    /// </summary>
    public async Task WatchAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                // The interval is chosen from IsTaskRunning when each sleep begins, so it follows
                // the latest applied detail.
                await Hub.Environment.Sleep(TimeSpan.FromSeconds(IsTaskRunning ? 5 : 15), cancellation);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the sleep ends the loop quietly instead of propagating.
                break;
            }

            WorkspaceDetail? value = await Attempt.OrNull(() => Code.WorkspaceAsync(WorkspaceId));
            if (value is not null)
            {
                // Goes through Apply, like ReloadAsync, so draft protection and the post-task
                // refresh also apply to polled updates.
                Apply(value);
            }
            IReadOnlyList<WorkspaceTask>? tasks = await Attempt.OrNull(() => Code.TasksAsync(WorkspaceId));
            if (tasks is not null)
            {
                Tasks = tasks;
            }
        }
    }

    public void Select(WorkspaceTab next)
    {
        if (next == Tab)
        {
            return;
        }
        // Leaving the settings tab with unsaved edits opens a discard sheet that carries the
        // target tab. The tab changes only in ConfirmDiscard.
        if (Tab == WorkspaceTab.Settings && IsSettingsDirty)
        {
            Sheet = new WorkspaceSheet.DiscardSettings(next);
            return;
        }
        Tab = next;
    }

    /// <summary>
    /// False tells the caller not to navigate. The sheet carries a null target, so confirming it
    /// ends in Hub.Back.
    /// </summary>
    public bool RequestLeave()
    {
        if (Tab == WorkspaceTab.Settings && IsSettingsDirty)
        {
            Sheet = new WorkspaceSheet.DiscardSettings(null);
            return false;
        }
        return true;
    }

    public void ConfirmDiscard(WorkspaceTab? next)
    {
        // Rebuilding the draft from the current workspace clears dirtiness, so the tab change or
        // back navigation below is not blocked again.
        ResetSettings();
        Sheet = null;
        if (next is { } tab)
        {
            Tab = tab;
        }
        else
        {
            Hub.Back();
        }
    }

    public void Open(ProjectChat chat) => Hub.OnOpenChat(chat.Id);

    public void StartNewChat() => Hub.OnNewChat(new ProjectChatContext(ProjectId, WorkspaceId));

    public void PresentRename(ProjectChat chat)
    {
        // Pre-fills the text field with the current title.
        ChatTitleText = chat.Title;
        SheetError = null;
        Sheet = new WorkspaceSheet.RenameChat(chat);
    }

    public void PresentDelete(ProjectChat chat)
    {
        SheetError = null;
        Sheet = new WorkspaceSheet.DeleteChat(chat);
    }

    public async Task SubmitRenameAsync(ProjectChat chat)
    {
        // The title is trimmed, and an empty or whitespace-only title is ignored. An unchanged
        // title closes the sheet without a request.
        string title = ChatTitleText.Trim();
        if (title.Length == 0 || IsSubmitting)
        {
            return;
        }
        if (title == chat.Title)
        {
            Sheet = null;
            return;
        }
        IsSubmitting = true;
        BusyChatId = chat.Id;
        
        try
        {
            await Hub.Services.Chats.RenameAsync(chat.Id, title);
            // The title is updated in place and the list keeps its order. Unlike a pin toggle, it
            // is not re-sorted.
            Chats = [.. Chats.Select(item => item.Id == chat.Id ? item with { Title = title } : item)];
            SyncTree();
            Sheet = null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            SheetError = ProjectsFailures.FailureText(error, "Не удалось переименовать чат");
        }
        finally
        {
            IsSubmitting = false;
            BusyChatId = null;
        }
    }

    public async Task TogglePinAsync(ProjectChat chat)
    {
        // Any busy chat blocks this, including a rename or delete still in progress.
        if (BusyChatId is not null)
        {
            return;
        }
        BusyChatId = chat.Id;
        
        try
        {
            // The server returns the new pinned state, which is used instead of inverting the flag
            // locally. The list then goes back through Sorted.
            bool pinned = await Hub.Services.Chats.TogglePinAsync(chat.Id);
            Chats = Sorted(Chats.Select(item => item.Id == chat.Id ? item with { IsPinned = pinned } : item));
            SyncTree();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // No sheet is open for this action, so a failure is reported as a hub notice instead
            // of SheetError.
            Hub.Show(new Notice("Не удалось изменить закрепление чата. Попробуйте ещё раз.", StatusTone.Danger));
        }
        finally
        {
            BusyChatId = null;
        }
    }

    public async Task SubmitDeleteAsync(ProjectChat chat)
    {
        if (IsSubmitting)
        {
            return;
        }
        IsSubmitting = true;
        BusyChatId = chat.Id;
        
        try
        {
            await Hub.Services.Chats.DeleteAsync(chat.Id);
            Chats = [.. Chats.Where(item => item.Id != chat.Id)];
            SyncTree();
            Sheet = null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            SheetError = ProjectsFailures.FailureText(error, "Не удалось удалить чат");
        }
        finally
        {
            IsSubmitting = false;
            BusyChatId = null;
        }
    }

    /// <summary>
    /// Recomputed on every read. Without a draft or baseline it is an empty patch; otherwise it is
    /// the draft's difference from the baseline.
    /// </summary>
    public WorkspacePatch SettingsPatch => Draft is null || baseline is null
        ? new WorkspacePatch()
        : Draft.Patch(baseline);

    public bool IsSettingsDirty => !SettingsPatch.IsEmpty;

    public bool IsRepoUrlValid => WorkspaceRules.IsRepoUrlValid(Draft?.RepoUrl ?? "");

    /// <summary>
    /// A save needs a dirty draft, a name that is non-empty after trimming, a valid repo URL and no
    /// save in progress. For example, a name of "  " trims to length 0, so this is false.
    /// </summary>
    public bool CanSaveSettings => IsSettingsDirty && (Draft?.Name.Trim().Length ?? 0) > 0 && IsRepoUrlValid && !IsSavingSettings;

    /// <summary>
    /// Ignored without a draft or during a save. The changed draft's name, description and
    /// instructions are cut to their limits with ProjectsText.Prefix, and any stale settings error
    /// is cleared.
    /// </summary>
    public void Edit(Func<WorkspaceSettingsDraft, WorkspaceSettingsDraft> change)
    {
        if (Draft is null || IsSavingSettings)
        {
            return;
        }
        WorkspaceSettingsDraft next = change(Draft);
        Draft = next with
        {
            Name = ProjectsText.Prefix(next.Name, WorkspaceRules.NameLimit),
            Description = ProjectsText.Prefix(next.Description, WorkspaceRules.DescriptionLimit),
            Instructions = ProjectsText.Prefix(next.Instructions, WorkspaceRules.InstructionsLimit)
        };
        SettingsError = null;
    }

    /// <summary>
    /// The template is appended to the existing instructions through Edit, so the result is also
    /// cut to the instructions limit.
    /// </summary>
    public void AddTemplate(string text) => Edit(draft => draft with
    {
        Instructions = WorkspaceRules.AppendTemplate(text, draft.Instructions)
    });

    public void ToggleResource(string id, bool isSkill, bool enabled)
    {
        // The catalog is captured outside the lambda, and a catalog that has not loaded is treated
        // as empty.
        IReadOnlyList<ResourceChoice> catalog = isSkill ? (SkillCatalog ?? []) : (ToolsetCatalog ?? []);
        Edit(draft =>
        {
            IReadOnlyList<string> current = isSkill ? draft.SkillIds : draft.Toolsets;
            IReadOnlyList<string>? next = ResourceSelection.Toggle(id, enabled, current, catalog);
            // A null result from ResourceSelection.Toggle means no change, so the draft is
            // returned as is.
            return next is null
                ? draft
                : isSkill
                    ? draft with { SkillIds = next }
                    : draft with { Toolsets = next };
        });
    }

    /// <summary>
    /// Does nothing before the detail loads. Otherwise baseline and draft are both rebuilt from the
    /// current workspace.
    /// </summary>
    public void ResetSettings()
    {
        if (Workspace is not { } workspace)
        {
            return;
        }
        baseline = workspace;
        Draft = WorkspaceSettingsDraft.From(workspace);
        SettingsError = null;
    }

    public async Task SaveSettingsAsync()
    {
        // Origin is the baseline the draft was built against. It is needed to detect server-side
        // changes.
        if (!CanSaveSettings || baseline is not { } origin)
        {
            return;
        }
        WorkspacePatch patch = SettingsPatch;
        IsSavingSettings = true;
        SettingsError = null;
        
        try
        {
            // Fetched fresh before saving and assigned directly, not through Apply, so the hub
            // copy and Files are not touched here.
            WorkspaceDetail current = await Code.WorkspaceAsync(WorkspaceId);
            Detail = current;
            // If ServerChanged reports that the server moved away from origin for this patch,
            // nothing is sent and the draft is kept.
            if (WorkspaceSettingsDraft.ServerChanged(current.Workspace, origin, patch))
            {
                SettingsError = "Настройки изменились на сервере. Черновик сохранён; отмените правку, чтобы загрузить актуальные значения.";
                return;
            }
            Workspace saved = await Code.UpdateWorkspaceAsync(WorkspaceId, patch);
            if (Detail is not null)
            {
                Detail = Detail with { Workspace = saved };
            }
            // Resetting baseline and draft to the saved workspace makes the patch empty, so the
            // screen is no longer dirty.
            baseline = saved;
            Draft = WorkspaceSettingsDraft.From(saved);
            Hub.Replace(saved);
            Hub.Show(new Notice("Настройки среды сохранены"));
            // Resources are reloaded after the save because the draft carries skill and toolset
            // selections.
            await LoadResourcesAsync();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            SettingsError = ProjectsFailures.FailureText(error, "Не удалось сохранить настройки");
        }
        finally
        {
            IsSavingSettings = false;
        }
    }

    public async Task LoadCatalogAsync(bool force = false)
    {
        // Parsed as IsLoadingCatalog || (!force && …). Force therefore bypasses the loaded and
        // unsupported checks but never an in-flight load.
        if (IsLoadingCatalog || !force && (SkillCatalog is not null || CatalogUnsupported))
        {
            return;
        }
        IsLoadingCatalog = true;
        CatalogError = null;
        
        try
        {
            Task<Attempt<IReadOnlyList<ResourceChoice>>> skills = Attempt.Of(() => Code.SkillCatalogAsync());
            Task<Attempt<IReadOnlyList<ResourceChoice>>> toolsetsTask = Attempt.Of(() => Code.ToolsetCatalogAsync());
            Attempt<IReadOnlyList<ResourceChoice>> loaded = await skills;
            Attempt<IReadOnlyList<ResourceChoice>> toolsets = await toolsetsTask;
            // Both lists must load. On a partial success neither is stored.
            if (loaded.IsSuccess && toolsets.IsSuccess)
            {
                SkillCatalog = loaded.Value!;
                ToolsetCatalog = toolsets.Value!;
                return;
            }
            // The skill error is used if present, otherwise the toolset error.
            CatalogUnsupported = ProjectsFailures.IsClientFailure(loaded.Error ?? toolsets.Error);
            CatalogError = "Не удалось загрузить скиллы и интеграции.";
        }
        finally
        {
            IsLoadingCatalog = false;
        }
    }

    public async Task StopMachineAsync()
    {
        // Repeated taps while a stop is in flight are ignored.
        if (IsStopping)
        {
            return;
        }
        IsStopping = true;
        
        try
        {
            Workspace saved = await Code.StopWorkspaceAsync(WorkspaceId);
            // Only the workspace inside the existing detail is replaced. The hub copy is updated
            // either way.
            if (Detail is not null)
            {
                Detail = Detail with { Workspace = saved };
            }
            Hub.Replace(saved);
            Hub.Show(new Notice("Среда остановлена, файлы сохранены"));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Hub.Show(new Notice(ProjectsFailures.FailureText(error, "Не удалось остановить среду"), StatusTone.Danger));
        }
        finally
        {
            IsStopping = false;
        }
    }

    public void PresentDeleteWorkspace()
    {
        SheetError = null;
        Sheet = new WorkspaceSheet.DeleteWorkspace();
    }

    public async Task SubmitDeleteWorkspaceAsync()
    {
        if (IsSubmitting)
        {
            return;
        }
        IsSubmitting = true;
        
        try
        {
            // After the server delete, the hub entry is removed, the sheet closed and a notice
            // shown before navigating back and reloading the hub catalog.
            await Code.DeleteWorkspaceAsync(WorkspaceId);
            Hub.RemoveWorkspace(WorkspaceId);
            Sheet = null;
            Hub.Show(new Notice("Рабочая среда удалена"));
            Hub.Back();
            await Hub.ReloadCatalogAsync();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            SheetError = ProjectsFailures.FailureText(error, "Не удалось удалить воркспейс");
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    public void DismissSheet()
    {
        // Dismissal is refused during a submission, so an in-flight request keeps its sheet open
        // to show any error.
        if (IsSubmitting)
        {
            return;
        }
        Sheet = null;
        SheetError = null;
    }

    /// <summary>
    /// Sets every piece of state directly, with no network call. Baseline and draft are rebuilt
    /// from the given detail, and Changed is called after all assignments.
    /// </summary>
    public void Seed(
        WorkspaceDetail? detail, WorkspaceTab tab = WorkspaceTab.Chats,
        IReadOnlyList<ProjectChat>? chats = null, IReadOnlyList<WorkspaceTask>? tasks = null,
        WorkspaceResources? resources = null,
        IReadOnlyList<ResourceChoice>? skillCatalog = null, IReadOnlyList<ResourceChoice>? toolsetCatalog = null,
        string? loadError = null, string? settingsError = null)
    {
        Detail = detail;
        Tab = tab;
        baseline = detail?.Workspace;
        Draft = detail is null ? null : WorkspaceSettingsDraft.From(detail.Workspace);
        Chats = chats ?? [];
        Tasks = tasks ?? [];
        Resources = resources;
        SkillCatalog = skillCatalog;
        ToolsetCatalog = toolsetCatalog;
        LoadError = loadError;
        SettingsError = settingsError;
        Files.IsAgentRunning = detail?.IsRunning ?? false;
        Changed();
    }
}
