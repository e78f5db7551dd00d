using System.Text;
using Zenvivia.Core.ToolActions;
using Zenvivia.UI.Activity;
using Zenvivia.UI.Chat;
using Zenvivia.UI.MenuBar;
using Zenvivia.UI.Settings.Tabs;

namespace Zenvivia.UI.Local;

/// <summary>
/// Локальная работа этого компьютера для окна: последнее состояние среды и его строки для настроек,
/// меню и панели «Ход работы», и действия человека, переданные среде. Сбой, о котором надо сказать,
/// остаётся в <see cref="LastError"/> до показа.
/// </summary>
public sealed class LocalWorkModel
{
    public const string ChooseFolderMessage = "Выберите папку, с которой будет работать агент";

    private readonly IFolderPicker picker;
    private readonly IFolderRevealer revealer;
    private readonly Action<Action> post;
    private ILocalEnvironment? environment;
    private IReadOnlyList<RuleRow> ruleRows = [];
    private Dictionary<string, string> ruleFolders = [];
    private string? knownDeviceId;

    public LocalWorkModel(IFolderPicker picker, IFolderRevealer revealer, Action<Action>? post = null)
    {
        this.picker = picker;
        this.revealer = revealer;
        this.post = post ?? (action => action());
    }

    public LocalEnvironmentState State { get; private set; } = new();

    public bool IsAttached => environment is not null;

    public bool AllowsChatCommands => State.AllowsChatCommands;

    /// <summary>Папка по умолчанию для показа, пока обычные чаты могут давать команды; иначе null.</summary>
    public string? DefaultFolderPath =>
        State.AllowsChatCommands && State.DefaultFolder is { } folder ? Display(folder.Path) : null;

    public string? RunnerId => State.Device?.RunnerId;

    /// <summary>Подпись человеку о последнем сбое; показавший её очищает.</summary>
    public string? LastError { get; set; }

    /// <summary>Вызывается, когда сервер впервые назвал id этого компьютера.</summary>
    public Action<string>? OnDeviceKnown { get; set; }

    public event Action? Changed;

    public DeviceSummary? ThisDevice => State.Device is { } device
        ? new DeviceSummary(device.Id, device.Name, DeviceStateOf(State), IsThisDevice: true)
        : null;

    private static DeviceState DeviceStateOf(LocalEnvironmentState state) =>
        state.Link.Kind != LinkStateKind.Online ? DeviceState.Offline
        : state.PendingRequests.Count > 0 ? DeviceState.NeedsAttention
        : state.RunningActions.Count > 0 ? DeviceState.Busy
        : DeviceState.Online;

    /// <summary>Путь для человека: домашняя папка пишется как «~».</summary>
    public static string Display(string path)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd(Path.DirectorySeparatorChar);
        if (home.Length == 0) return path;
        if (path == home) return "~";
        return path.StartsWith(home + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? "~" + path[home.Length..] : path;
    }

    #region Rows for the menu bar and the settings

    public MenuBarState MenuBar => new()
    {
        Link = State.Link.Kind switch
        {
            LinkStateKind.Online => MenuBarLink.Online,
            LinkStateKind.SignedOut => MenuBarLink.SignedOut,
            LinkStateKind.Offline => MenuBarLink.Offline("Нет связи с сервером"),
            LinkStateKind.Disabled => MenuBarLink.Attention("Этот компьютер отключён от сервера"),
            LinkStateKind.UpdateRequired => MenuBarLink.Attention("Нужно обновить приложение"),
            _ => MenuBarLink.Connecting,
        },
        Running = [.. State.RunningActions.Select(action => new ActionSummary(action.Id, KindOf(action.Action), action.Summary)
        {
            IsCode = action.Action == "exec",
            Detail = FolderName(action.WorkspaceId),
            State = action.Phase == RunningPhase.WaitingForApproval ? ActionState.WaitingForApproval : ActionState.Running,
        })],
        Requests = [.. State.PendingRequests.Select(Request)],
    };

    private static ActionKind KindOf(string action) => action switch
    {
        "exec" or "stop" => ActionKind.Command,
        "write_file" => ActionKind.Edit,
        "read_file" or "tree" or "diff" or "usage" => ActionKind.Read,
        _ when action.StartsWith("screen_", StringComparison.Ordinal) => ActionKind.Screen,
        _ => ActionKind.Other,
    };

    public IReadOnlyList<FolderRow> FolderRows => [.. State.Folders.Select(Row)];

    public FolderRow? DefaultFolderRow => State.DefaultFolder is { } folder ? Row(folder) : null;

    private static FolderRow Row(WorkspaceFolder folder) =>
        new(folder.WorkspaceId, folder.Name, Display(folder.Path), folder.Mode.ToPermissionMode())
        {
            IsNetworkAllowed = folder.Network != NetworkAccess.Closed,
            IsAvailable = Directory.Exists(folder.Path),
        };

    public IReadOnlyList<RuleRow> RuleRows => ruleRows;

    public IReadOnlyList<JournalRow> JournalRows => [.. State.RecentJournal.Select(entry => new JournalRow(
        entry.Id, entry.At, entry.Summary, FolderName(entry.WorkspaceId),
        entry.ApprovedBy switch
        {
            ApprovalSource.User => "разрешил человек",
            ApprovalSource.Rule => "по правилу",
            ApprovalSource.Mode => "по режиму папки",
            _ => "",
        },
        entry.Outcome switch
        {
            JournalOutcome.Ok => JournalRowOutcome.Done,
            JournalOutcome.Denied => JournalRowOutcome.Denied,
            _ => JournalRowOutcome.Failed,
        })
    {
        IsCode = entry.Action == "exec",
    })];

    private string FolderName(string workspaceId) =>
        workspaceId == DefaultFolder.WorkspaceId
            ? DefaultFolder.Title
            : State.Folders.FirstOrDefault(folder => folder.WorkspaceId == workspaceId)?.Name ?? "";

    #endregion

    #region Attaching

    public async Task AttachAsync(ILocalEnvironment attached)
    {
        environment = attached;
        attached.StateChanged += OnStateChanged;
        Show(attached.CurrentState);
        try
        {
            await attached.StartAsync();
        }
        catch
        {
            attached.StateChanged -= OnStateChanged;
            environment = null;
            Show(new LocalEnvironmentState());
            throw;
        }
    }

    public async Task DetachAsync()
    {
        if (environment is not { } detached) return;
        detached.StateChanged -= OnStateChanged;
        environment = null;
        ruleRows = [];
        ruleFolders = [];
        Show(new LocalEnvironmentState());
        await detached.StopAsync();
    }

    private void OnStateChanged(LocalEnvironmentState state) => post(() =>
    {
        if (environment is not null) Show(state);
    });

    private void Show(LocalEnvironmentState state)
    {
        State = state;
        if (state.Device?.Id is { } id && id != knownDeviceId)
        {
            knownDeviceId = id;
            OnDeviceKnown?.Invoke(id);
        }
        Changed?.Invoke();
    }

    /// <summary>Отдаёт работу среде; сбой для человека остаётся в <see cref="LastError"/>.</summary>
    private async void Run(Func<ILocalEnvironment, Task> work)
    {
        if (environment is not { } attached) return;
        try
        {
            await work(attached);
        }
        catch (LocalEnvironmentException error)
        {
            LastError = error.Message;
            Changed?.Invoke();
        }
    }

    #endregion

    #region Folders, modes, rules

    public void SetChatCommands(bool isOn) => Run(attached => attached.SetChatCommandsAsync(isOn));

    public void SetMode(PermissionMode mode, string workspaceId) =>
        Run(attached => attached.SetModeAsync(mode.ToFolderMode(), workspaceId));

    public void SetMode(PermissionMode mode, FolderRow folder) => SetMode(mode, folder.Id);

    /// <summary>Режим папки; пустой id — папка по умолчанию. Null, когда такой папки нет.</summary>
    public PermissionMode? Mode(string workspaceId) =>
        (workspaceId == DefaultFolder.WorkspaceId
            ? State.DefaultFolder
            : State.Folders.FirstOrDefault(folder => folder.WorkspaceId == workspaceId))?.Mode.ToPermissionMode();

    public void SetNetworkAllowed(bool allowed, FolderRow folder) =>
        Run(attached => attached.SetNetworkAsync(allowed ? NetworkAccess.Open : NetworkAccess.Closed, folder.Id));

    public string? FolderPath(string workspaceId) =>
        State.Folders.FirstOrDefault(folder => folder.WorkspaceId == workspaceId)?.Path;

    /// <summary>Папка из системного окна выбора становится рабочей; её id, или null при отказе и сбое.</summary>
    public async Task<string?> ChooseAndAddFolderAsync()
    {
        if (await picker.PickFolderAsync(ChooseFolderMessage) is not { } path) return null;
        try
        {
            var attached = environment ?? throw LocalEnvironmentException.DeviceNotRegistered();
            return (await attached.AddFolderAsync(path)).WorkspaceId;
        }
        catch (LocalEnvironmentException error)
        {
            LastError = error.Message;
            Changed?.Invoke();
            return null;
        }
    }

    /// <summary>Выбор папки без добавления: проверенный путь, или null при отказе и сбое.</summary>
    public async Task<string?> ChooseFolderAsync(string message)
    {
        if (await picker.PickFolderAsync(message) is not { } path) return null;
        try
        {
            var attached = environment ?? throw LocalEnvironmentException.DeviceNotRegistered();
            return await attached.ValidateFolderAsync(path);
        }
        catch (LocalEnvironmentException error)
        {
            LastError = error.Message;
            Changed?.Invoke();
            return null;
        }
    }

    public Task BindFolderAsync(string path, string workspaceId) =>
        (environment ?? throw LocalEnvironmentException.DeviceNotRegistered()).BindFolderAsync(path, workspaceId);

    public void Remove(FolderRow folder) => Run(attached => attached.RemoveFolderAsync(folder.Id, deletingWorkspace: true));

    public void Remove(RuleRow rule) => Run(async attached =>
    {
        await attached.RemoveRuleAsync(rule.Id, ruleFolders.GetValueOrDefault(rule.Id));
        await RefreshRulesAsync();
    });

    /// <summary>Перечитывает правила всех папок, папки по умолчанию тоже.</summary>
    public async Task RefreshRulesAsync()
    {
        if (environment is not { } attached) return;
        var rows = new List<RuleRow>();
        var folders = new Dictionary<string, string>();
        foreach (var folder in State.Folders.Append(State.DefaultFolder).OfType<WorkspaceFolder>())
        {
            IReadOnlyList<PermissionRule> rules;
            try { rules = await attached.RulesAsync(folder.WorkspaceId); }
            catch (LocalEnvironmentException) { continue; }
            foreach (var rule in rules)
            {
                folders[rule.Id] = folder.WorkspaceId;
                rows.Add(new RuleRow(rule.Id, rule.Effect switch
                {
                    RuleEffect.Allow => RuleRowEffect.Allow,
                    RuleEffect.Ask => RuleRowEffect.Ask,
                    _ => RuleRowEffect.Deny,
                }, rule.Subject switch
                {
                    RuleSubject.Read read => RuleRowSubject.Read(read.Path),
                    RuleSubject.Write write => RuleRowSubject.Write(write.Path),
                    RuleSubject.Command command => RuleRowSubject.Command(string.Join(" ", command.Prefix)),
                    _ => RuleRowSubject.Command(""),
                }, folder.Name));
            }
        }
        ruleRows = rows;
        ruleFolders = folders;
        Changed?.Invoke();
    }

    public void RevealJournal() =>
        revealer.Reveal(State.DefaultFolder?.Path ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    #endregion

    #region Requests, changes, stop, screen

    public IReadOnlyList<PermissionRequest> RequestsOf(string chatId) =>
        [.. State.PendingRequests.Where(request => request.ChatId == chatId).Select(Request)];

    private static PermissionRequest Request(ApprovalRequest request) => new(request.Id, request.Intent, request.Command)
    {
        Kind = request.Kind switch
        {
            ApprovalKind.Write write => new PermissionRequestKind.Write(Change(request.Command,
                Zenvivia.Core.Local.TextDiff.Lines(Text(write.Before), Text(write.After)))),
            ApprovalKind.Read => new PermissionRequestKind.Read(),
            _ => new PermissionRequestKind.Command(request.Network != NetworkAccess.Closed),
        },
        Folder = Display(request.Folder),
        IsDefaultFolder = request.WorkspaceId == DefaultFolder.WorkspaceId,
        CanAllowAlways = request.CanAllowAlways,
        WorkspaceId = request.WorkspaceId,
    };

    private static string Text(byte[]? bytes) => bytes is null ? "" : Encoding.UTF8.GetString(bytes);

    private static FileChange Change(string path, IEnumerable<Zenvivia.Core.Local.DiffLine> lines) =>
        new(path, [.. lines.Select(line => new DiffLine(line.Kind switch
        {
            Zenvivia.Core.Local.DiffLineKind.Added => DiffLineKind.Added,
            Zenvivia.Core.Local.DiffLineKind.Removed => DiffLineKind.Removed,
            _ => DiffLineKind.Context,
        }, line.Text))]);

    public void Answer(PermissionRequest request, PermissionDecision decision) =>
        Run(attached => attached.AnswerAsync(request.Id, decision switch
        {
            PermissionDecision.AllowOnce => ApprovalAnswer.AllowOnce,
            PermissionDecision.AllowAlwaysInFolder or PermissionDecision.StopAsking => ApprovalAnswer.AllowAlwaysInFolder,
            _ => ApprovalAnswer.Deny,
        }));

    /// <summary>Правки хода <paramref name="turnId"/> и точка отката к нему; null, когда правок нет.</summary>
    public async Task<LocalChanges?> ChangesAsync(string? workspaceId, string turnId)
    {
        if (environment is not { } attached) return null;
        try
        {
            var turn = (await attached.TurnsAsync(workspaceId)).FirstOrDefault(each => each.TurnId == turnId);
            if (turn is null) return null;
            var changes = await attached.ChangesAsync(turn.Id);
            return new LocalChanges([.. changes.Select(change => new FileChange(change.Path, [.. change.Lines.Select(line =>
                new DiffLine(line.Kind switch
                {
                    TextDiff.LineKind.Added => DiffLineKind.Added,
                    TextDiff.LineKind.Removed => DiffLineKind.Removed,
                    _ => DiffLineKind.Context,
                }, line.Text))]))], turn.Id);
        }
        catch (LocalEnvironmentException)
        {
            return null;
        }
    }

    /// <summary>Откат к точке; текст итога для человека.</summary>
    public async Task<string> RollbackAsync(string checkpointId)
    {
        try
        {
            var attached = environment ?? throw LocalEnvironmentException.DeviceNotRegistered();
            var report = await attached.RollbackAsync(checkpointId);
            return report.Failed.Count == 0
                ? $"Правки отменены: восстановлено файлов — {report.Restored.Count}, удалено — {report.Removed.Count}."
                : "Отменить удалось не всё: " + string.Join(", ", report.Failed.Keys) + ".";
        }
        catch (LocalEnvironmentException error)
        {
            return error.Message;
        }
    }

    public void StopAll() => Run(attached => attached.StopAllAsync());

    public void SetScreenCapability(bool isOn) => Run(attached => attached.SetScreenCapabilityAsync(isOn));

    public void SetScreenLocked(bool locked) => Run(attached => attached.SetScreenLockedAsync(locked));

    #endregion
}

/// <summary>Правки последнего хода чата и точка отката к ним.</summary>
public sealed record LocalChanges(IReadOnlyList<FileChange> Changes, string At);
