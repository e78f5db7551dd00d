/*
 * Drives the screen for one project: it loads the project detail and its chats, runs the sheets
 * for renaming or deleting chats, editing instructions, detaching files, sharing and deleting the
 * project, and autosaves a settings draft. `Draft` is compared against `baseline` to decide what
 * is unsaved, and `saveTask` holds the one pending save, which each new edit cancels. Starting a
 * code chat fetches fresh machine data and then reuses, binds or creates a sandbox workspace.
 * `machineGeneration` lets a late result from that preparation be dropped.
 * `Hub.UnconfirmedCreations`, keyed by project and runner, remembers creations whose outcome the
 * server never confirmed.
 */
using System.Runtime.InteropServices;
using Zenvivia.Core.Projects;
using Zenvivia.UI.App;
using Zenvivia.UI.Chat;

namespace Zenvivia.UI.Projects;

/// <summary>Chats, settings, knowledge, files, sharing and deletion of one project.</summary>
public sealed partial class ProjectScreenModel : ProjectsObservable
{
    /// <summary>
    /// Debounce for text edits: `ScheduleSave` waits this long only when the patch reports text
    /// changes, and each newer edit cancels the wait and starts it again.
    /// </summary>
    public static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(500);
    public const int ChatPageSize = 60;
    public const int ChatPageLimit = 5;
    /// <summary>
    /// Prompt shown by `folders.Choose` when a chat runs on this device and the chosen sandbox has
    /// no local folder bound yet.
    /// </summary>
    private const string FolderMessage = "Выберите папку для чата проекта. Менять файлы агент сможет только в ней, читать — и за её пределами, кроме хранилищ ключей и паролей.";

    /// <summary>No cloud machine can serve this chat; its cause stays readable at the screen.</summary>
    private sealed class MachineFailureException(string message) : Exception(message);

    private readonly HashSet<string> namesInFlight = new(StringComparer.Ordinal);

    /// <summary>The machine of a blocked selection was left without a folder; the user chose none.</summary>
    private sealed class FolderChoiceCancelledException : Exception;

    /// <summary>
    /// Last known server state of the project that `Draft` is diffed against. While it is null,
    /// `IsDirty` is false and no save is scheduled.
    /// </summary>
    private Project? baseline;
    /// <summary>
    /// Source of the pending debounced save. `ScheduleSave`, `FlushSettingsAsync` and project
    /// deletion cancel it, so a stale wait never ends in a save.
    /// </summary>
    private CancellationTokenSource? saveTask;
    /// <summary>
    /// Set after the first successful knowledge fetch, so `LoadKnowledgeAsync` fetches again only
    /// when forced.
    /// </summary>
    private bool knowledgeLoaded;
    /// <summary>
    /// Bumped by every machine start, cancel and no-machine start. A preparation captures the
    /// value, and after awaiting it only acts if the value is unchanged. For example, a start at 1
    /// followed by a dismiss that moves it to 2 means the finished preparation sees 1 ≠ 2 and opens
    /// nothing.
    /// </summary>
    private int machineGeneration;
    /// <summary>
    /// Fetches nothing by itself; `LoadAsync` or `AppearAsync` fills the screen.
    /// </summary>
    public ProjectScreenModel(string projectId, ProjectsHub hub)
    {
        ProjectId = projectId;
        Hub = hub;
        Root = hub;
    }

    public string ProjectId { get; }
    public ProjectsHub Hub { get; }

    public ProjectTab Tab { get; set => Change(ref field, value); }

    public ProjectSheet? Sheet { get; set => Change(ref field, value); }

    /// <summary>
    /// Stays null until the first successful load. `LoadAsync`, `AppearAsync` and `CanShare` all
    /// test it.
    /// </summary>
    public ProjectDetail? Detail { get; private set => Change(ref field, value); }
    public bool IsLoading { get; private set => Change(ref field, value); }
    public string? LoadError { get; private set => Change(ref field, value); }

    public IReadOnlyList<Conversation> Conversations { get; private set => Change(ref field, value); } = [];
    public bool IsLoadingChats { get; private set => Change(ref field, value); }
    public string? ChatsError { get; private set => Change(ref field, value); }
    /// <summary>
    /// Id of the chat row with a request in flight. `TogglePinAsync` refuses to start while any
    /// chat is busy.
    /// </summary>
    public string? BusyChatId { get; private set => Change(ref field, value); }

    public ProjectSettingsDraft? Draft { get; private set => Change(ref field, value); }
    public bool IsSaving { get; private set => Change(ref field, value); }
    public string? SettingsError { get; private set => Change(ref field, value); }

    public IReadOnlyList<KnowledgeOption> KnowledgeOptions { get; private set => Change(ref field, value); } = [];
    public bool IsLoadingKnowledge { get; private set => Change(ref field, value); }
    public string? KnowledgeError { get; private set => Change(ref field, value); }
    public int UploadsInFlight { get; private set => Change(ref field, value); }

    public string InstructionsText { get; set => Change(ref field, value); } = "";
    public string ChatTitleText { get; set => Change(ref field, value); } = "";
    public string? SheetError { get; private set => Change(ref field, value); }
    public bool IsSubmitting { get; private set => Change(ref field, value); }

    public bool IsPreparingMachine { get; private set => Change(ref field, value); }
    public string? MachineError { get; private set => Change(ref field, value); }
    private ProjectsServices Services => Hub.Services;

    public Project? Project => Detail?.Project;

    /// <summary>
    /// Falls back to the name the hub already knows, then to a generic label, so a title shows
    /// before the detail arrives.
    /// </summary>
    public string Title => Project?.Name ?? Hub.ProjectName(ProjectId) ?? "Проект";

    /// <summary>
    /// Before the detail loads, the level counts as reader, so edit, share and delete stay off
    /// until the real level is known.
    /// </summary>
    public ProjectAccessLevel AccessLevel => Detail?.AccessLevel ?? ProjectAccessLevel.Reader;
    public bool CanEdit => ProjectAccess.CanEdit(AccessLevel);
    public bool CanShare => Detail is not null && ProjectAccess.CanShare(AccessLevel);
    public bool CanDelete => ProjectAccess.CanDelete(AccessLevel);
    public bool IsUploading => UploadsInFlight > 0;

    /// <summary>Description plus who the project is shared with, middle-dotted.</summary>
    public string? Subtitle
    {
        get
        {
            // Drops the trimmed description and the sharing label when they are null or empty. For
            // example, "Notes" and a label "Shared" give "Notes · Shared", while both empty gives
            // null.
            List<string> parts =
            [
                .. new[] { Project?.Description.Trim(), ProjectAccess.SharingLabel(AccessLevel, Detail?.Owner) }
                    .Where(static part => !string.IsNullOrEmpty(part)),
            ];
            return parts.Count == 0 ? null : string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Computed from the hub on every read, so it follows the hub's current workspace list.
    /// </summary>
    public IReadOnlyList<WorkspaceSummary> LinkedWorkspaces => Hub.LinkedWorkspaces(ProjectId);

    /// <summary>
    /// Rebuilt on every read. When the hub has no `DeviceFolders`, no device runner id is passed
    /// and no workspace counts as having a folder.
    /// </summary>
    public IReadOnlyList<MachineOption> MachineOptions =>
        MachineOption.Build(
            Hub.Runners, Hub.Workspaces, ProjectId, Hub.Capabilities,
            deviceRunnerId: Hub.DeviceFolders?.RunnerId(),
            hasFolder: id => Hub.DeviceFolders?.HasFolder(id) ?? false);

    public async Task LoadAsync()
    {
        // A no-op once the detail is loaded or while a load is running; use `ReloadAsync` to
        // refresh.
        if (Detail is not null || IsLoading) return;
        await ReloadAsync();
    }

    /// <summary>Loads on first view; returning keeps the screen and refreshes the chats.</summary>
    public async Task AppearAsync()
    {
        if (Detail is null) await LoadAsync();
        else await ReloadChatsAsync();
    }

    public async Task ReloadAsync()
    {
        // Shows the spinner only on the first load; refreshes keep the existing content on screen.
        IsLoading = Detail is null;
        try
        {
            ProjectDetail detail = await Services.Projects.DetailAsync(ProjectId);
            Apply(detail);
            LoadError = null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // The error text appears only when nothing is shown yet. A failed refresh silently
            // keeps the older detail.
            if (Detail is null) LoadError = "Проверьте соединение и попробуйте ещё раз.";
        }

        // Chats reload even when the detail failed, and `IsLoading` clears only after both steps.
        try { await ReloadChatsAsync(); }
        finally { IsLoading = false; }
    }

    /// <summary>Records a fetched detail; a draft being typed into is left alone.</summary>
    private void Apply(ProjectDetail value)
    {
        // Dirtiness is measured against the old baseline before `Detail` changes. When the user
        // has unsaved edits, baseline and draft stay put, so the pending patch is still computed
        // from what the user started with.
        bool dirty = IsDirty;
        Detail = value;
        if (dirty) return;
        baseline = value.Project;
        Draft = ProjectSettingsDraft.From(value.Project);
    }

    public async Task ReloadChatsAsync()
    {
        // Spinner only while the list is empty, so a refresh does not blank rows that are already
        // shown.
        IsLoadingChats = Conversations.Count == 0;
        try
        {
            string project = ProjectId;
            // The workspaces captured before this load: a project chat can live in
            // another member's cloud machine, and those histories must
            // reload together with the project's own.
            List<string> workspaces =
            [
                .. LinkedWorkspaces.Select(static summary => summary.Id),
            ];
            // Loads the project's chats together with those held in the linked workspaces captured
            // above.
            ProjectHistory load = await ProjectHistory.LoadAsync(project, workspaces, Services);
            // A null list means nothing usable came back, and the previous conversations stay on
            // screen.
            if ((IReadOnlyList<Conversation>?)load.Conversations is { } found)
            {
                Conversations = found;
                SyncTree();
            }

            // Project-level failure: the message depends on whether any chats are shown, and the
            // workspace check is skipped.
            if (load.ProjectFailed)
            {
                ChatsError = Conversations.Count == 0 ? "Не удалось загрузить чаты проекта." : "Часть истории не загружена.";
                return;
            }

            // A failure in a linked workspace only marks the history as partial; full success
            // clears the error.
            ChatsError = load.WorkspacesFailed ? "Часть истории не загружена." : null;
        }
        finally
        {
            IsLoadingChats = false;
        }
    }

    /// <summary>
    /// Pushes the current list into the hub's tree under this project's catalogue reference. Every
    /// change to `Conversations` here is followed by this call.
    /// </summary>
    private void SyncTree() => Hub.Tree.Store(Conversations, CatalogReference.Project(ProjectId));

    /// <summary>Walks the API pages of project chats.</summary>
    public static Task<IReadOnlyList<ProjectChat>> AllChatsAsync(Func<int, Task<IReadOnlyList<ProjectChat>>> page) =>
        ProjectHistory.AllChatsAsync(page);

    public void Open(Conversation conversation) => Hub.OnOpenChat(conversation.Id);

    public void PresentRename(Conversation conversation)
    {
        // Prefills the rename field with the current title.
        ChatTitleText = conversation.Chat.Title;
        SheetError = null;
        Sheet = new ProjectSheet.RenameChat(conversation);
    }

    public void PresentDelete(Conversation conversation)
    {
        SheetError = null;
        Sheet = new ProjectSheet.DeleteChat(conversation);
    }

    public async Task SubmitRenameAsync(Conversation conversation)
    {
        // The title is trimmed. An empty title or a second submit is ignored, and an unchanged
        // title closes the sheet without a request.
        string title = ChatTitleText.Trim();
        if (title.Length == 0 || IsSubmitting) return;
        if (title == conversation.Chat.Title)
        {
            Sheet = null;
            return;
        }

        IsSubmitting = true;
        BusyChatId = conversation.Id;
        try
        {
            await Services.Chats.RenameAsync(conversation.Id, title);
            // The local row changes only after the server accepted the rename.
            Update(conversation.Id, chat => chat with { Title = title });
            Sheet = null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // The sheet stays open with the error text so the user can retry.
            SheetError = ProjectsFailures.FailureText(error, "Не удалось переименовать чат");
        }
        finally
        {
            IsSubmitting = false;
            BusyChatId = null;
        }
    }

    public async Task TogglePinAsync(Conversation conversation)
    {
        // Only one pin toggle at a time; a rename or delete running on any chat also blocks it.
        if (BusyChatId is not null) return;
        BusyChatId = conversation.Id;
        try
        {
            // The server's returned state is applied rather than flipping the local flag, so the
            // row matches the server.
            bool pinned = await Services.Chats.TogglePinAsync(conversation.Id);
            Update(conversation.Id, chat => chat with { IsPinned = pinned });
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // There is no sheet for pinning, so the failure goes to a hub notice.
            Hub.Show(new Notice("Не удалось изменить закрепление чата. Попробуйте ещё раз.", StatusTone.Danger));
        }
        finally
        {
            BusyChatId = null;
        }
    }

    public async Task SubmitDeleteAsync(Conversation conversation)
    {
        if (IsSubmitting) return;
        IsSubmitting = true;
        BusyChatId = conversation.Id;
        try
        {
            await Services.Chats.DeleteAsync(conversation.Id);
            // The chat is removed locally after the server deletion, then the tree is synced.
            Conversations = [.. Conversations.Where(item => item.Id != conversation.Id)];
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
    /// Does nothing when the chat has already left the list. Otherwise it replaces that chat and
    /// re-sorts with `Conversation.Sorted`, so a pin change can move the row.
    /// </summary>
    private void Update(string chatId, Func<ProjectChat, ProjectChat> change)
    {
        if (Conversations.All(item => item.Id != chatId)) return;
        Conversations = Conversation.Sorted(Conversations.Select(
            item => item.Id == chatId ? item with { Chat = change(item.Chat) } : item));
        SyncTree();
    }

    public void StartNewChat()
    {
        // Without the code feature, a chat opens at once with no workspace. Otherwise the machine
        // sheet opens and the hub's machine list refreshes in the background.
        if (!Hub.IsCodeEnabled) { Hub.OnNewChat(new ProjectChatContext(ProjectId, null)); return; }
        MachineError = null;
        IsPreparingMachine = false;
        Sheet = new ProjectSheet.NewChat();
        Hub.ReloadMachinesAsync();
    }

    public void StartChatWithoutMachine()
    {
        // Invalidates any preparation in flight before opening a plain chat.
        machineGeneration++;
        IsPreparingMachine = false;
        Sheet = null;
        Hub.OnNewChat(new ProjectChatContext(ProjectId, null));
    }

    public void CancelMachinePreparation()
    {
        // Invalidates the running preparation; its result and errors will be ignored.
        machineGeneration++;
        IsPreparingMachine = false;
        MachineError = null;
    }

    public async Task StartChatAsync(MachineOption option)
    {
        // Ignored while a preparation runs or when the option carries a disabled reason.
        if (IsPreparingMachine || option.DisabledReason is not null) return;
        machineGeneration++;
        int generation = machineGeneration;
        IsPreparingMachine = true;
        MachineError = null;
        // Project and runner joined, for example "p1" and "r2" giving "p1|r2". This is the key
        // used in `Hub.UnconfirmedCreations`.
        string key = ProjectId + "|" + option.Runner.Id;
        try
        {
            string workspaceId = await PrepareWorkspaceAsync(option, key);
            // A newer start or a cancel happened during the await, so this result is dropped.
            if (generation != machineGeneration) return;
            IsPreparingMachine = false;
            Sheet = null;
            Hub.OnNewChat(new ProjectChatContext(ProjectId, workspaceId));
        }
        catch (FolderChoiceCancelledException)
        {
            if (generation != machineGeneration) return;
            IsPreparingMachine = false;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Machines reload before the message is chosen, so the list shown reflects the server
            // after the failure.
            await Hub.ReloadMachinesAsync();
            if (generation != machineGeneration) return;
            IsPreparingMachine = false;
            // A still-unconfirmed creation takes precedence. Next comes a
            // `MachineFailureException`'s own message, and anything else gets the generic failure
            // text.
            MachineError = Hub.UnconfirmedCreations.Contains(key)
                ? "Создание среды не подтверждено. Обновите список и выберите существующую среду."
                : (error as MachineFailureException)?.Message ?? ProjectsFailures.FailureText(error, "Не удалось выбрать машину");
        }
    }

    private async Task<string> PrepareWorkspaceAsync(MachineOption option, string key)
    {
        // Every required source is read fresh for this creation: a stale catalogue
        // must not silently drop a machine or bypass a limit.
        INeurocodeApi code = Services.Code;
        // The three reads start together and are awaited as one.
        Task<CodeCapabilities> capabilitiesRequest = code.CapabilitiesAsync();
        Task<IReadOnlyList<Runner>> runnersRequest = code.RunnersAsync();
        Task<IReadOnlyList<WorkspaceSummary>> workspacesRequest = code.WorkspacesAsync();
        await Task.WhenAll(capabilitiesRequest, runnersRequest, workspacesRequest);
        CodeCapabilities capabilities = await capabilitiesRequest;
        IReadOnlyList<Runner> runners = await runnersRequest;
        IReadOnlyList<WorkspaceSummary> workspaces = await workspacesRequest;
        // The runner must still exist in the fresh list.
        Runner runner = runners.FirstOrDefault(item => item.Id == option.Runner.Id)
            ?? throw new MachineFailureException("Машина больше недоступна");
        // Rules applied to the fresh runner and capabilities can still refuse it.
        string? unavailable = MachineRules.UnavailableReason(runner, capabilities);
        if (unavailable is not null) throw new MachineFailureException(unavailable);
        // Only workspaces of this project on this runner are candidates.
        IReadOnlyList<WorkspaceSummary> linked = MachineRules.Workspaces(workspaces, ProjectId, runner.Id);
        bool isDeviceMachine = runner.Kind == "device";
        // Local folders apply only when this device is that very runner.
        DeviceFolders? folders = isDeviceMachine && Hub.DeviceFolders?.RunnerId() == runner.Id
            ? Hub.DeviceFolders
            : null;
        // A device machine elsewhere with no existing workspace cannot get a folder from here, so
        // it is refused.
        if (isDeviceMachine && folders is null && linked.Count == 0)
            throw new MachineFailureException("Папку для проекта выбирают в Jalnezoе на том компьютере.");

        Workspace? selected = null;
        Workspace? wanted = option.Workspace;
        // Selection: an explicitly wanted workspace must still be linked. A single link is reused
        // unless a creation for this key is unconfirmed. Several links require a choice. With the
        // flag set and zero or one link, it fails. Zero links with no flag leave `selected` null,
        // which means create.
        if (wanted is not null)
        {
            selected = linked.FirstOrDefault(summary => summary.Id == wanted.Id)?.Workspace
                ?? throw new MachineFailureException("Связь среды с проектом или машиной изменилась. Обновите список.");
        }
        else if (linked.Count == 1 && !Hub.UnconfirmedCreations.Contains(key))
        {
            selected = linked[0].Workspace;
        }
        else if (linked.Count > 1)
        {
            throw new MachineFailureException("Выберите одну из сред этой машины в списке.");
        }
        else if (Hub.UnconfirmedCreations.Contains(key))
        {
            throw new MachineFailureException("Создание среды не подтверждено. Обновите список и выберите существующую среду.");
        }

        string? folder = null;
        // The folder is asked for before any creation, so cancelling leaves no empty sandbox
        // behind. A reused workspace that already has a folder is not asked again.
        if (folders is not null && (selected is null || !folders.HasFolder(selected.Id)))
        {
            folder = await folders.Choose(FolderMessage)
                ?? throw new FolderChoiceCancelledException();
        }

        bool created = false;
        if (selected is null)
        {
            // A runner with no free slot is refused before any creation request is sent.
            if (runner.SlotsFree == 0) throw new MachineFailureException("На машине нет свободных мест");
            selected = await CreateWorkspaceAsync(runner, key);
            created = true;
        }

        if (folders is not null && folder is not null)
        {
            // Binds the chosen local folder to the workspace id.
            try { await folders.Bind(folder, selected.Id); }
            catch
            {
                // A newly created sandbox is removed when its local folder cannot be
                // bound; a reused one is left untouched.
                if (created)
                {
                    string workspaceId = selected.Id;
                    // The delete is best effort and its outcome is ignored. The flag is cleared
                    // because this creation's fate is now settled, and the original bind error is
                    // rethrown.
                    _ = await Attempt.Of(async () =>
                    {
                        await code.DeleteWorkspaceAsync(workspaceId);
                        return true;
                    });
                    Hub.UnconfirmedCreations.Remove(key);
                }
                throw;
            }
        }

        // The server must confirm the project, the effective runner and the sandbox runtime; any
        // mismatch fails the start.
        WorkspaceDetail detail = await code.WorkspaceAsync(selected.Id);
        if (detail.Workspace.ProjectId != ProjectId
            || detail.Workspace.EffectiveRunnerId != runner.Id
            || !detail.Workspace.IsSandbox)
        {
            throw new MachineFailureException("Сервер не подтвердил связь среды с проектом и машиной");
        }
        // Only after confirmation is the flag cleared and the hub given the workspace.
        Hub.UnconfirmedCreations.Remove(key);
        Hub.Replace(detail.Workspace);
        return detail.Workspace.Id;
    }

    private async Task<Workspace> CreateWorkspaceAsync(Runner runner, string key)
    {
        // The request may reach the server and lose the response on the way back.
        // The flag is cleared only after a definite answer.
        Hub.UnconfirmedCreations.Add(key);
        // Each attempt asks `MachineRules` for a name built from the attempt index, so a retry
        // proposes a different name.
        for (int attempt = 0; attempt < MachineRules.WorkspaceNameAttempts; attempt++)
        {
            try
            {
                // The account's own machine carries no runner id.
                Workspace created = await Services.Code.CreateWorkspaceAsync(new WorkspaceForm(
                    MachineRules.WorkspaceName(runner.Name, Project?.Name, attempt),
                    ProjectId,
                    runner.Id == "default" ? null : runner.Id,
                    Runtime: "sandbox"));
                Hub.Replace(created);
                return created;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // Another tab or window took the name between reading the list and
                // posting — the next attempt picks the next candidate number.
                if (ProjectsFailures.FailureCode(error) == "workspace_name_taken" && attempt + 1 < MachineRules.WorkspaceNameAttempts) continue;
                // A client failure means the server rejected the request, so the flag is cleared.
                // Other errors keep it, which makes the next start for this key refuse to
                // auto-pick or create.
                if (ProjectsFailures.IsClientFailure(error)) Hub.UnconfirmedCreations.Remove(key);
                throw;
            }
        }

        // The final attempt always returns or rethrows, so this is reached only when
        // `WorkspaceNameAttempts` allows no attempt at all.
        throw new MachineFailureException("Не удалось выбрать машину");
    }

    /// <summary>
    /// Dirty means a loaded draft whose patch against the baseline is not empty.
    /// </summary>
    public bool IsDirty => Draft is not null && baseline is not null && !Draft.Patch(baseline).IsEmpty;

    /// <summary>Only the missing name earns an inline warning — never other validation.</summary>
    public bool IsNameMissing => IsDirty && Draft!.Name.Trim().Length == 0;

    public void Edit(Func<ProjectSettingsDraft, ProjectSettingsDraft> change)
    {
        // Ignored without edit rights or before a draft exists.
        if (!CanEdit || Draft is null) return;
        ProjectSettingsDraft edited = change(Draft);
        // One place keeps every draft inside the server's limits.
        edited = edited with
        {
            Name = ProjectsText.Prefix(edited.Name, ProjectRules.NameLimit),
            Description = ProjectsText.Prefix(edited.Description, ProjectRules.DescriptionLimit),
            Instructions = ProjectsText.Prefix(edited.Instructions, ProjectRules.InstructionsLimit),
        };
        // An edit that is unchanged after clamping, such as typing past a length limit, schedules
        // no save.
        if (edited == Draft) return;
        Draft = edited;
        ScheduleSave();
    }

    /// <summary>
    /// Adds the id if absent and removes it if present, going through `Edit` so rights, clamping
    /// and saving apply as for any edit.
    /// </summary>
    public void ToggleKnowledge(string id) => Edit(draft => draft with
    {
        KnowledgeIds = draft.KnowledgeIds.Contains(id)
            ? [.. draft.KnowledgeIds.Where(item => item != id)]
            : [.. draft.KnowledgeIds, id],
    });

    public void RetrySave()
    {
        SettingsError = null;
        ScheduleSave();
    }

    /// <summary>Text changes wait out the debounce; other changes save at once.</summary>
    private void ScheduleSave()
    {
        // Any pending save is cancelled first, so only the newest draft is saved.
        saveTask?.Cancel();
        saveTask = null;
        SettingsError = null;
        if (Draft is null || baseline is null) return;
        ProjectPatch patch = Draft.Patch(baseline);
        // Nothing is saved for an empty patch or a blank name; the inline name warning covers the
        // blank name.
        if (patch.IsEmpty || Draft.Name.Trim().Length == 0) return;

        // The token is captured before the save starts without being awaited, so a later
        // `ScheduleSave` can cancel exactly this run.
        CancellationTokenSource task = saveTask = new CancellationTokenSource();
        _ = SaveLaterAsync(patch.ChangesText, task.Token);
    }

    private async Task SaveLaterAsync(bool waits, CancellationToken cancellation)
    {
        // Only text changes wait out the debounce.
        if (waits)
        {
            try { await Hub.Environment.Sleep(SaveDelay, cancellation); }
            catch (OperationCanceledException) { return; }
            // re-read the draft when the wait ends, not the one captured earlier
            if (cancellation.IsCancellationRequested) return;
        }
        // `SaveSettingsAsync` reads the draft current at that moment, not the patch computed when
        // scheduling.
        await SaveSettingsAsync();
    }

    /// <summary>Navigating away flushes a pending change this way.</summary>
    public async Task FlushSettingsAsync()
    {
        // Cancels the pending wait and saves immediately.
        saveTask?.Cancel();
        saveTask = null;
        await SaveSettingsAsync();
    }

    /// <summary>A failed save rolls nothing back — the fields keep what was typed.</summary>
    public async Task SaveSettingsAsync()
    {
        // A save already running makes this a no-op; edits made meanwhile are picked up afterwards
        // through `IsDirty`.
        if (IsSaving || Draft is null || baseline is not { } origin) return;
        ProjectPatch patch = Draft.Patch(origin);
        if (patch.IsEmpty || Draft.Name.Trim().Length == 0) return;

        IsSaving = true;
        try
        {
            Project saved = await Services.Projects.UpdateAsync(ProjectId, patch);
            if (Detail is not null) Detail = Detail with { Project = saved };
            // The saved project also replaces the hub's copy, so other screens see it.
            Hub.Replace(saved);
            // The patch that landed becomes the baseline, so edits typed meanwhile
            // still count as changes.
            baseline = origin.Applying(patch);
            IsSaving = false;

            if (IsDirty)
            {
                // what was typed meanwhile stays; it saves on its own schedule
                ScheduleSave();
            }
            else
            {
                baseline = saved;
                Draft = ProjectSettingsDraft.From(saved);
            }

            // Knowledge counts change only when the patch touched knowledge ids.
            if (patch.KnowledgeIds is not null) await RefreshKnowledgeSummaryAsync();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // The error is shown and the draft keeps what was typed, so `RetrySave` can send it
            // again.
            IsSaving = false;
            SettingsError = ProjectsFailures.FailureText(error, "Не удалось сохранить настройки");
        }
    }

    /// <summary>Only the count line next to knowledge bases changes, so the files section is left alone.</summary>
    private async Task RefreshKnowledgeSummaryAsync()
    {
        // A failure is swallowed, and the old count stays.
        ProjectDetail? detail = await Attempt.OrNull(() => Services.Projects.DetailAsync(ProjectId));
        if (detail is null) return;
        if (Detail is not null) Detail = Detail with { Knowledge = detail.Knowledge };
    }

    public void PresentInstructions()
    {
        // Prefills from the server copy, not from the draft.
        InstructionsText = Project?.Instructions ?? "";
        SheetError = null;
        Sheet = new ProjectSheet.Instructions();
    }

    public async Task SubmitInstructionsAsync()
    {
        if (IsSubmitting) return;
        IsSubmitting = true;
        SheetError = null;
        try
        {
            // The text is trimmed and cut to the server's limit before sending.
            string instructions = ProjectsText.Prefix(InstructionsText.Trim(), ProjectRules.InstructionsLimit);
            Project saved = await Services.Projects.UpdateAsync(
                ProjectId, new ProjectPatch { Instructions = instructions });
            if (Detail is not null) Detail = Detail with { Project = saved };
            // Baseline and draft both take the saved instructions, so this field does not count as
            // an unsaved change. The draft's other fields keep their edits.
            if (baseline is not null) baseline = baseline with { Instructions = saved.Instructions };
            if (Draft is not null) Draft = Draft with { Instructions = saved.Instructions };
            Hub.Replace(saved);
            Sheet = null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            SheetError = "Не удалось сохранить инструкции. Попробуйте ещё раз.";
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    /// <summary>A selected base hidden from knowledge bases: still counted, removable via the count line.</summary>
    public IReadOnlyList<(string Id, string Name)> UnlistedKnowledge
    {
        get
        {
            // Draft ids that are missing from the options are named from the detail's knowledge;
            // for duplicate ids the first name wins. Ids without any name get a placeholder.
            HashSet<string> listed = [.. KnowledgeOptions.Select(option => option.Id)];
            Dictionary<string, string> names = new(StringComparer.Ordinal);
            foreach (ProjectKnowledge item in Detail?.Knowledge ?? [])
                names.TryAdd(item.Id, item.Name);

            return
            [
                .. (Draft?.KnowledgeIds ?? [])
                    .Where(id => !listed.Contains(id))
                    .Select(id => (id, names.GetValueOrDefault(id) ?? "База недоступна")),
            ];
        }
    }

    /// <summary>The bases are loaded once per screen lifetime; a second choice never silently refreshes them.</summary>
    public async Task LoadKnowledgeAsync(bool force = false)
    {
        // Skipped without edit rights, while a load runs, or once loaded unless `force` is set.
        if (!CanEdit || IsLoadingKnowledge || (!force && knowledgeLoaded)) return;
        IsLoadingKnowledge = true;
        KnowledgeError = null;
        try
        {
            IReadOnlyList<KnowledgeCollection> collections = await Services.Knowledge.CollectionsAsync();
            KnowledgeOptions = KnowledgeOption.Build(collections);
            knowledgeLoaded = true;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // The failure stays inside the sheet, so the chat is not pushed away.
            KnowledgeError = "Не удалось загрузить базы знаний.";
        }
        finally
        {
            IsLoadingKnowledge = false;
        }
    }

    /// <summary>Without the detach right a base reaches the project only through its folder.</summary>
    public bool IsKnowledgeLocked(KnowledgeOption option) =>
        option.IsFolder && !CanDelete && Draft?.KnowledgeIds.Contains(option.Id) != true;

    public async Task UploadAsync(IReadOnlyList<PickedFile> files)
    {
        if (!CanEdit) return;
        // Files upload one after another, in the order picked.
        foreach (PickedFile picked in files) await UploadAsync(picked);
    }

    public static string ContentType(string fileName) => Zenvivia.Core.ContentTypes.For(fileName);

    public Task<byte[]> ContentAsync(ProjectFile file) => Services.Files.ContentAsync(file.Id);

    public void PresentDelete(ProjectFile file)
    {
        SheetError = null;
        Sheet = new ProjectSheet.DeleteFile(file);
    }

    /// <summary>
    /// On success, only the file list of the local detail is filtered, and a notice confirms the
    /// removal.
    /// </summary>
    public async Task SubmitDeleteAsync(ProjectFile file)
    {
        if (IsSubmitting) return;
        IsSubmitting = true;
        try
        {
            await Services.Projects.DetachFileAsync(ProjectId, file.Id);
            if (Detail is not null)
            {
                Detail = Detail with
                {
                    Files = [.. Detail.Files.Where(item => item.Id != file.Id)],
                };
            }

            Sheet = null;
            Hub.Show(new Notice("Файл удалён из проекта", StatusTone.Info));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            SheetError = ProjectsFailures.FailureText(error, "Не удалось удалить файл");
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    /// <summary>
    /// Each share sheet gets a fresh model bound to the current title.
    /// </summary>
    public void PresentShare() => Sheet = new ProjectSheet.Share(new ShareModel(ProjectId, Title, Hub));

    public void PresentDeleteProject()
    {
        SheetError = null;
        Sheet = new ProjectSheet.DeleteProject();
    }

    public async Task SubmitDeleteProjectAsync()
    {
        if (IsSubmitting) return;
        IsSubmitting = true;
        try
        {
            // The pending autosave is cancelled so no update follows the deletion.
            saveTask?.Cancel();
            saveTask = null;
            await Services.Projects.DeleteAsync(ProjectId);
            Sheet = null;
            Hub.Show(new Notice("Проект удалён", StatusTone.Info));
            // Navigates back first, then reloads the catalogue without this project.
            Hub.BackToCatalog();
            await Hub.ReloadCatalogAsync();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            SheetError = ProjectsFailures.FailureText(error, "Не удалось удалить проект");
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    public void DismissSheet()
    {
        if (IsSubmitting) return; // No dismissal gesture aborts an in-flight request
        // Closing the machine sheet also invalidates any preparation it started.
        if (Sheet is ProjectSheet.NewChat) CancelMachinePreparation();
        Sheet = null;
        SheetError = null;
    }

    /// <summary>Previews seed local screens with no loader.</summary>
    public void Seed(
        ProjectDetail? detail, IReadOnlyList<Conversation>? conversations = null,
        IReadOnlyList<KnowledgeOption>? knowledgeOptions = null, string? loadError = null,
        string? chatsError = null, string? settingsError = null, string? sheetError = null,
        string? machineError = null, bool isPreparingMachine = false)
    {
        Detail = detail;
        // Unlike `Apply`, this always resets baseline and draft from the given detail.
        baseline = detail?.Project;
        Draft = detail is null ? null : ProjectSettingsDraft.From(detail.Project);
        Conversations = conversations ?? [];
        KnowledgeOptions = knowledgeOptions ?? [];
        // Knowledge counts as loaded only when options were supplied, so an empty preview can
        // still fetch.
        knowledgeLoaded = KnowledgeOptions.Count > 0;
        LoadError = loadError;
        ChatsError = chatsError;
        SettingsError = settingsError;
        SheetError = sheetError;
        MachineError = machineError;
        IsPreparingMachine = isPreparingMachine;
        Changed();
    }
}
