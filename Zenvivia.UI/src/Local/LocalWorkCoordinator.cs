using Zenvivia.UI.Activity;
using Zenvivia.UI.MenuBar;

namespace Zenvivia.UI.Local;

// Local work for the current chat: matching the chat to a folder and starting the bridge
// when that is needed. The operations remain in LocalWorkModel.
public sealed class LocalWorkCoordinator : IDisposable
{
    public const string NeedsFolderText = "Выберите папку, с которой будет работать агент.";
    public const string RequestNotice = "Агент ждёт разрешения — ответ в панели «Ход работы».";
    public const string PausedNotice = "Ассистент на паузе: вы взяли управление. Чтобы он продолжил, нажмите «Продолжить» у рамки окна или вверху экрана.";
    public const string StartFailure = "Не удалось запустить работу с папками на этом компьютере.";
    public const string NotRunningTitle = "Работа с папками на этом компьютере недоступна";
    public const string AgentChatHint = "В чате с агентом папки этого компьютера не используются.";
    public const string FeatureOffHint = "Работа с папками на компьютере выключена для вашей учётной записи. Её включает администратор организации.";
    public const string OfflineHint = "Этот компьютер ещё не на связи с сервером. Папки станут доступны, когда связь появится.";

    public const string LocalWorkFeature = "desktop_files";

    private readonly Func<OpenChat> chat;
    private readonly Func<bool?> isFeatureAvailable;
    private readonly Action<string> alert;

    // How a new chat executes: where, and the folder it picked. The composer reads it via
    // Context, which is computed rather than stored.
    private ExecutionPlace place;
    private string? folderId;
    private ChatFolderStore? chatFolderStore;
    /// <summary>
    /// Replaced as a whole and never edited in place, so a reader on another thread sees either the
    /// old map or the new one, never one being changed.
    /// </summary>
    private volatile Dictionary<string, string> attachedFolders = new();

    public LocalWorkCoordinator(LocalWorkModel local, Func<OpenChat> chat,
                                       Func<bool?>? isFeatureAvailable = null,
                                       Action<string>? alert = null, ComposerLocalWork? composer = null)
    {
        Local = local;
        Composer = composer ?? new ComposerLocalWork();
        this.chat = chat;
        this.isFeatureAvailable = isFeatureAvailable ?? (() => null);
        this.alert = alert ?? (_ => { });
        Actions = new ActivityActions
        {
            Decide = Decide,
            Rollback = Rollback,
            RequestPermission = id => RequestSystemPermission?.Invoke(id),
            DismissPermissionNotice = () => DismissSystemPermission?.Invoke()
        };
        UIActions = new LocalWorkUIActions
        {
            SetChatCommands = local.SetChatCommands,
            AddFolder = AddFolder
        };
        Composer.ContextChosen += OnContextChosen;
        Composer.ChooseFolderRequested += ChooseFolder;
        Composer.FullAccessRequested += OnFullAccessRequested;
        local.Changed += OnLocalChanged;
        Refresh();
    }

    public LocalWorkModel Local { get; }
    public ComposerLocalWork Composer { get; }
    public ActivityActions Actions { get; }
    public LocalWorkUIActions UIActions { get; }

    private void OnLocalChanged()
    {
        // Changes are re-read only when the newest journal entry differs from the last one seen,
        // not on every model change.
        var head = Local.State.RecentJournal.FirstOrDefault()?.Id;
        if (head != lastJournalId)
        {
            lastJournalId = head;
            _ = RefreshChangesAsync();
        }
        Refresh();
    }

    // One event for everything that should redraw.
    public event Action? Changed;

    private void Refresh()
    {
        Composer.Context = Situation.Context;
        var pending = PendingRequestCount;
        // Fires on any change to a count above zero, so a drop from 2 to 1 also fires, while a
        // drop to 0 does not.
        var first = pending > 0 && pending != pendingRequestCount;
        // Stored before any handler runs, so a Refresh triggered from inside a handler does not
        // fire RequestArrived a second time.
        pendingRequestCount = pending;
        Changed?.Invoke();
        // Raised after Changed, so handlers see the redrawn state.
        if (first) RequestArrived?.Invoke();
    }

    // ── The chat as it stands now ──

    // The inputs the composer's situation is computed from: the open chat, the folders
    // and their modes, and the folder attached to the chat.
    public ComposerSituation Situation
    {
        get
        {
            var open = chat();
            var modes = new Dictionary<string, PermissionMode>();
            foreach (var folder in Local.State.Folders)
                modes[folder.WorkspaceId] = PermissionModes.ToPermissionMode(folder.Mode);
            // Written after the folder loop, so the default folder's mode wins when it shares a
            // WorkspaceId with a listed folder.
            if (Local.State.DefaultFolder is { } def)
                modes[def.WorkspaceId] = PermissionModes.ToPermissionMode(def.Mode);
            return new ComposerSituation
            {
                IsStarted = open.IsStarted,
                WorkspaceId = open.WorkspaceId,
                IsAgentChat = open.IsAgentChat,
                IsNewAgentChat = open.IsNewAgentChat,
                IsSectionChat = open.IsSectionChat,
                IsReadOnly = open.IsReadOnly,
                IsLoading = open.IsLoading,
                IsLocalWorkRunning = Local.IsAttached,
                DeviceId = Local.State.Device?.Id,
                Link = Local.State.Link,
                AllowsChatCommands = Local.AllowsChatCommands,
                Folders = [.. Local.State.Folders.Select(
                    folder => new ComposerContext.Folder(folder.WorkspaceId, folder.Name,
                        LocalWorkModel.Display(folder.Path)))],
                Modes = modes,
                DefaultFolderPath = Local.DefaultFolderPath,
                LocalWorkHint = Local.IsAttached && !open.IsNewAgentChat
                    ? null
                    : LocalWorkHint(open),
                NewChatPlace = place,
                NewChatFolderId = folderId,
                AttachedFolderId = open.ChatId is { } chatId
                    ? attachedFolders.GetValueOrDefault(chatId)
                    : null
            };
        }
    }

    public bool StartsWorkspaceChat => Situation.StartsWorkspaceChat;
    public bool NeedsFolderToStart => Situation.NeedsFolderToStart;

    // The folder a new chat will start in: only when it runs on this computer.
    public string? NewChatWorkspaceId =>
        place == ExecutionPlace.ThisComputer ? folderId : null;

    public ChatCommands? Commands => Situation.Commands;

    // Reuses OnContextChosen so the same rules apply as when the dropdown is used.
    public void ApplyPlace(ExecutionPlace wanted)
    {
        var current = Composer.Context;
        // A place that is locked or not offered is ignored rather than forced.
        if (!current.CanChangePlace || !current.AvailablePlaces.Contains(wanted)) return;
        OnContextChosen(current with { Place = wanted });
    }

    private void OnContextChosen(ComposerContext chosen)
    {
        var computed = Situation;
        var previous = computed.Context;

        switch (computed.FolderChangeTo(chosen))
        {
            case FolderChange.Attach attach:
                // A chat that has no id yet gets no attachment from this choice.
                if (chat().ChatId is { } chatId) Attach(attach.FolderId, chatId);
                break;
            case FolderChange.Start start:
                place = start.Place;
                folderId = start.FolderId;
                break;
        }
        // A changed mode applies right away, for the chat's folder too.
        if (chosen.Mode != previous.Mode && previous.CommandsFolderId is { } folder)
            Local.SetMode(chosen.Mode, folder);
        Refresh();
    }

    private void OnFullAccessRequested(FullAccessOffer offer) => FullAccessRequested?.Invoke(offer);

    public event Action<FullAccessOffer>? FullAccessRequested;

    // A request has arrived: raised only when the number of pending requests changes,
    // not while the same ones sit unanswered.
    public event Action? RequestArrived;

    private int pendingRequestCount;

    private void Attach(string workspaceId, string chatId)
    {
        // Re-attaching the same folder skips the copy and the store write.
        if (attachedFolders.GetValueOrDefault(chatId) == workspaceId) return;
        var attached = new Dictionary<string, string>(attachedFolders);
        if (workspaceId is null) attached.Remove(chatId);
        else attached[chatId] = workspaceId;
        attachedFolders = attached;
        // The store is null until StartAsync, so attachments made before that exist only in
        // memory.
        chatFolderStore?.Set(workspaceId, chatId);
    }

    // The text under the composer beside the chip: exactly why this chat has no
    // folder.
    private string? LocalWorkHint(OpenChat open)
    {
        if (open.IsNewAgentChat) return AgentChatHint;
        // Only an explicit false means the feature is off. Unknown (null, also the default) is
        // treated as not yet connected.
        return isFeatureAvailable() == false ? FeatureOffHint : OfflineHint;
    }

    // Whether the chat's attached folder, or else the default folder, grants full access.
    public bool IsFullAccess(string chatId)
    {
        PermissionMode? mode = attachedFolders.TryGetValue(chatId, out var workspaceId)
            ? Local.Mode(workspaceId)
            : null;
        // The fallback is also used when the chat has an attachment but that folder has no mode.
        mode ??= Local.Mode("") is { } fallback ? PermissionModes.InDefaultFolder(fallback) : null;
        return mode == PermissionMode.Full;
    }

    public void ChooseFolder() => _ = ChooseFolderAsync();

    // As an awaitable, for a caller that has to wait until the chosen folder is attached.
    public Task ChooseFolderAsync() =>
        ChooseFolderAsync(Situation.AttachesFolders ? chat().ChatId : null,
                          keepsStartedChat: false);

    // "Add folder": a folder joins the agent's workspaces without changing a started chat.
    public void AddFolder() => _ = AddFolderAsync();
    public Task AddFolderAsync() => ChooseFolderAsync(null, keepsStartedChat: true);

    // A chosen folder is attached to the given chat, or becomes the folder a new chat
    // starts in.
    private async Task ChooseFolderAsync(string? chatId, bool keepsStartedChat)
    {
        // Read before the picker awaits, so it reflects the chat as it was when the user asked.
        var isStartedChat = Situation.AttachesFolders;
        var added = await Local.ChooseAndAddFolderAsync();
        if (added is { } id)
        {
            if (chatId is not null) Attach(id, chatId);
            else if (!(keepsStartedChat && isStartedChat))
            {
                folderId = id;
                place = ExecutionPlace.ThisComputer;
            }
            Refresh();
        }
        else if (Local.LastError is { } error)
        {
            alert(error);
            // Cleared after showing, so the same error is not alerted again on the next attempt.
            Local.LastError = null;
        }
    }
    public ActivityState Activity
    {
        get
        {
            var open = chat();
            // Without a chat id there are no steps, requests or changes, only the actions.
            if (open.ChatId is not { } chatId) return new ActivityState { Actions = Actions };
            return new ActivityState
            {
                Steps = open.Steps,
                Request = Local.RequestsOf(chatId).FirstOrDefault()
                    ?? ScreenRequests?.Invoke(chatId).FirstOrDefault(),
                SystemPermission = SystemPermission?.Invoke(),
                Changes = changes,
                CanRollback = checkpointId is not null && !open.IsResponding,
                Actions = Actions
            };
        }
    }

    // The requests the chat is waiting on: its file and command requests, the screen
    // requests, and a missing system permission.
    public int PendingRequestCount
    {
        get
        {
            var chatId = chat().ChatId ?? "";
            return Local.RequestsOf(chatId).Count
                + (ScreenRequests?.Invoke(chatId).Count ?? 0)
                + (SystemPermission?.Invoke() is not null ? 1 : 0);
        }
    }

    /// <summary>
    /// A waiting request outranks the paused notice.
    /// </summary>
    public string? Notice =>
        Local.RequestsOf(chat().ChatId ?? "").Count > 0
        || (ScreenRequests?.Invoke(chat().ChatId ?? "").Count ?? 0) > 0
            ? RequestNotice
            : IsScreenPaused ? PausedNotice : null;

    private bool IsScreenPaused => chat().ChatId is { } chatId
        && Local.State.RunningActions.Any(action =>
            action.ChatId == chatId && action.Phase == RunningPhase.Paused);

    public void Decide(PermissionRequest request, PermissionDecision decision)
    {
        if (request.IsScreen)
        {
            // Any decision other than Deny allows a screen request.
            AnswerScreen?.Invoke(request, decision != PermissionDecision.Deny);
            return;
        }
        Local.Answer(request, decision);
    }

    // The chat's changes, and the checkpoint to undo to, read for its last assistant message.
    public async Task RefreshChangesAsync()
    {
        var open = chat();
        var latest = open.ChatId is { } && open.LastAssistantMessageId is { } message
            ? await Local.ChangesAsync(open.WorkspaceId, message)
            : null;
        // The chat changed during the await, so this result belongs to another chat and is
        // dropped.
        if (chat().ChatId != open.ChatId) return;
        changes = latest?.Changes ?? [];
        checkpointId = latest?.At;
        Refresh();
    }

    // A rollback the user asked for. The outcome is the agent's to report.
    public void Rollback() => _ = RollbackAsync();

    public async Task RollbackAsync()
    {
        // With no checkpoint read yet, a rollback request does nothing.
        if (checkpointId is not { } checkpoint) return;
        alert(await Local.RollbackAsync(checkpoint));
        // Re-read because the rollback changes both the change list and the checkpoint.
        await RefreshChangesAsync();
    }

    private string? checkpointId;
    private IReadOnlyList<Zenvivia.UI.Activity.FileChange> changes = [];

    private string? lastJournalId;

    public void Stop()
    {
        Local.StopAll();
        StopScreen?.Invoke();
    }

    public System.Func<string, IReadOnlyList<PermissionRequest>>? ScreenRequests { get; set; }
    public System.Action<PermissionRequest, bool>? AnswerScreen { get; set; }

    public System.Func<SystemPermissionNotice?>? SystemPermission { get; set; }
    public System.Action<string>? RequestSystemPermission { get; set; }
    public System.Action? DismissSystemPermission { get; set; }

    public System.Func<ScreenTurnMark>? ScreenMark { get; set; }
    public Action<string>? ScreenTurnEnded { get; set; }
    public Action<string, string>? ScreenChatCreated { get; set; }
    public Action? StopScreen { get; set; }

    public void ScreenChanged() => Refresh();

    public async Task StartAsync(ILocalEnvironment environment, string storageDirectory)
    {
        // A second start while attached is ignored; the store and attachments are not reloaded.
        if (Local.IsAttached) return;
        chatFolderStore = new ChatFolderStore(storageDirectory);
        // Loaded before attaching, so saved attachments are in place even if the attach fails.
        attachedFolders = new Dictionary<string, string>(chatFolderStore.Folders);
        try
        {
            await Local.AttachAsync(environment);
        }
        catch (Exception error)
        {
            // Only a LocalEnvironmentException's own message is shown; any other failure gets the
            // generic text. The refresh below still runs.
            alert(error is LocalEnvironmentException ? error.Message : StartFailure);
        }
        Refresh();
    }

    public async Task StopAsync()
    {
        // In-memory state is cleared before awaiting the detach, so nothing from the old session
        // shows during it.
        changes = [];
        checkpointId = null;
        attachedFolders = new Dictionary<string, string>();
        chatFolderStore = null;
        await Local.DetachAsync();
        Refresh();
    }

    public void NewChatStarted()
    {
        // folderId is kept, so switching back to this computer brings the same folder back.
        place = ExecutionPlace.Conversation;
        ResetTurnState();
    }

    // Clearing changes because the displayed chat changes. Picker settings
    // (place, folderId) and attach state outlive that screen.
    public void ChatOpened() => ResetTurnState();

    public void ChatChanged() => Refresh();

    // A changed file is read after the assistant turn.
    public Task TurnFinishedAsync() => RefreshChangesAsync();

    // Content from another chat must not influence checkpoint or change actions.
    private void ResetTurnState()
    {
        IReadOnlyList<Activity.FileChange> none = [];
        changes = none;
        checkpointId = null;
        Refresh();
    }

    /// <summary>
    /// Only unsubscribes; running work is not stopped.
    /// </summary>
    public void Dispose()
    {
        Local.Changed -= OnLocalChanged;
        Composer.ContextChosen -= OnContextChosen;
        Composer.ChooseFolderRequested -= ChooseFolder;
        Composer.FullAccessRequested -= OnFullAccessRequested;
    }

    public IReadOnlyList<DeviceSummary> Devices =>
        Local.ThisDevice is { } device ? [device] : [];

    public MenuBarState MenuBar(bool isSignedIn)
    {
        if (!isSignedIn) return new MenuBarState { Link = MenuBarLink.SignedOut };
        var screen = Local.MenuBar;
        // The screen hook runs first, so when local work is not attached the Attention link always
        // wins over what the hook set.
        if (ScreenMenuBar != null) screen = ScreenMenuBar(screen);
        if (!Local.IsAttached)
            return screen with { Link = MenuBarLink.Attention(NotRunningTitle) };
        return screen;
    }

    // Lets the screen adjust the menu bar state before it is shown.
    public System.Func<MenuBarState, MenuBarState>? ScreenMenuBar { get; set; }

    public Zenvivia.UI.Settings.Tabs.SettingsState Settings(
        Zenvivia.UI.Shell.AccountSummary account, string serverAddress,
        bool launchesAtLogin, string? license) => new()
    {
        Account = account,
        ServerAddress = serverAddress,
        LaunchesAtLogin = launchesAtLogin,
        Device = Local.ThisDevice,
        Folders = Local.FolderRows,
        DefaultFolder = Local.DefaultFolderRow,
        AllowsChatCommands = Local.AllowsChatCommands,
        Rules = Local.RuleRows,
        Journal = Local.JournalRows,
        IsLocalWorkAllowed = Local.IsAttached,
        License = license
    };

    public Zenvivia.UI.Settings.Tabs.SettingsActions SettingsActions(
        Action signOut, Action<bool> setLaunchesAtLogin) => new()
    {
        SignOut = signOut,
        SetLaunchesAtLogin = setLaunchesAtLogin,
        AddFolder = ChooseFolder,
        RemoveFolder = Local.Remove,
        SetMode = (folder, mode) => Local.SetMode(mode, folder),
        SetNetworkAllowed = (folder, allowed) => Local.SetNetworkAllowed(allowed, folder),
        RemoveRule = Local.Remove,
        RevealJournal = Local.RevealJournal
    };
}
