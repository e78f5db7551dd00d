/*
 * Holds the screen-control state of one account for the UI and turns user actions into saved
 * policy changes. ConfigureAsync opens a ScreenPolicyStore and sets Access, Policy and Notice.
 * When the account is allowed and the policy is enabled, ActivateAsync creates the parts, starts
 * them, installs them into the shared ScreenBridge and subscribes to approvals and control
 * snapshots through the post delegate. Each policy edit goes through Save, which writes the store
 * and rebuilds the Apps and Candidates rows. Per-chat toggles live in enabledChats, and
 * StateChanged pushes them together with IsActive into the ScreenChatGate that the bridge also
 * holds.
 */
using Zenvivia.Core.ToolActions;
using Zenvivia.Core.Chat;
using Zenvivia.Core.Screen;
using Zenvivia.UI.Chat;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Screen;

/// Управление программами для одного аккаунта.
public sealed class ScreenWorkModel : Observable
{
    /// <summary>
    /// Falls back to ScreenDependencies.Unavailable, whose MakeParts is then checked for null in
    /// ConfigureAsync and ActivateAsync.
    /// </summary>
    private readonly ScreenDependencies dependencies;
    /// <summary>
    /// Marshals subscription callbacks before they touch bound properties; by default it posts to
    /// the Avalonia UI thread.
    /// </summary>
    private readonly Action<Action> post;
    private readonly ScreenBridge bridge;
    /// <summary>
    /// Null until ConfigureAsync and again after ShutDownAsync; Save then writes nothing.
    /// </summary>
    private ScreenPolicyStore? store;
    /// <summary>
    /// Non-null from the first activation until ShutDownAsync; disabling the policy does not clear
    /// it.
    /// </summary>
    private ScreenParts? parts;
    /// <summary>
    /// The same journal and gate instances go to the bridge in the constructor, and the journal
    /// also goes to makeParts, so all of them share one state.
    /// </summary>
    private readonly ScreenJournalCatcher journal = new();
    private readonly ScreenChatGate chatGate = new();
    /// <summary>
    /// Subscriptions made in ActivateAsync, disposed and cleared in ShutDownAsync.
    /// </summary>
    private readonly List<IDisposable> observers = [];
    /// <summary>
    /// Chat ids whose toggle is on; the set is cleared when the policy is switched off or the
    /// account shuts down.
    /// </summary>
    private readonly HashSet<string> enabledChats = [];
    /// <summary>
    /// The last snapshot from Refresh, plus applications that Add put here so their rows can show a
    /// name and path.
    /// </summary>
    private List<ScreenApplication> running = [];

    public ScreenWorkModel(ScreenDependencies? dependencies = null, Action<Action>? post = null)
    {
        this.dependencies = dependencies ?? ScreenDependencies.Unavailable;
        this.post = post ?? (action => Avalonia.Threading.Dispatcher.UIThread.Post(action));
        bridge = new ScreenBridge(journal, chatGate);
    }

    /// Работа включилась или выключилась. Диалог подписывается на это: пузыри и скрепка обновляются сразу.
    public event Action<bool>? AvailabilityChanged;

    /// Канал действий для диалога.
    public IScreenActionPerforming Bridge { get => bridge; }

    public ScreenAccess Access
    {
        get;

        private set
        {
            // Set returns false for an unchanged value, so no StateChanged runs and the chat gate
            // is not touched.
            if (!Set(ref field, value))
            {
                return;
            }

            StateChanged();
        }
    } = ScreenAccess.SignedOut;

    public ScreenPolicy Policy
    {
        get;

        private set
        {
            if (!Set(ref field, value))
            {
                return;
            }

            StateChanged();
        }
    } = new();

    public IReadOnlyList<ScreenAppRow> Apps
    {
        get;

        private set
        {
            // No equality check here: each assignment raises the property and SettingsState, even
            // for an equal list.
            field = value;
            Raise();
            Raise(nameof(SettingsState));
        }
    } = [];

    public IReadOnlyList<ScreenAppCandidate> Candidates
    {
        get;

        private set
        {
            field = value;
            Raise();
            Raise(nameof(SettingsState));
        }
    } = [];

    /// Запросы подтверждения, ещё ждущие решения: все, не только этого чата.
    public IReadOnlyList<ScreenApprovalRequest> Requests
    {
        get;

        private set
        {
            field = value;
            Raise();
            Raise(nameof(AllRequests));
        }
    } = [];

    /// Состояние управления; из него строится пузырь сеанса.
    public ControlSnapshot Control
    {
        get;

        private set
        {
            if (!Set(ref field, value))
            {
                return;
            }

            // Session is computed from Control, so its binding must be told to recompute.
            Raise(nameof(Session));
        }
    } = new();

    public string? Notice
    {
        get;

        set
        {
            if (!Set(ref field, value))
            {
                return;
            }

            Raise(nameof(SettingsState));
        }
    }

    private void StateChanged()
    {
        // The gate must see the current IsActive and toggle set before listeners read IsActive.
        chatGate.Update(IsActive, enabledChats);
        Raise(nameof(IsActive));
        Raise(nameof(SettingsState));
    }

    /// <summary>
    /// Passes the predicate to the chat gate as is; the model does not evaluate it.
    /// </summary>
    public void SetFullAccess(Func<string, bool> isFullAccess) => chatGate.SetFreeChats(isFullAccess);

    public bool IsActive
    {
        // Both conditions are needed: an allowed account with a disabled policy is inactive, and
        // so is an enabled stored policy on a refused account.
        get => Access is ScreenAccess.Allowed
            && Policy.IsEnabled;
    }

    /// Открывает настройки аккаунта и, если управление разрешено и включено, сразу запускает его, не дожидаясь
    /// открытия Настроек.
    public async Task ConfigureAsync(string storage, ScreenAccess access)
    {
        // Without a parts factory, control cannot run, so an Allowed access is downgraded to
        // Refused and the settings show that reason.
        if (access is ScreenAccess.Allowed
            && dependencies.MakeParts is null)
        {
            access = new ScreenAccess.Refused("Управление программами работает только в Нейроключе для Windows.");
        }

        // The store is opened knowing whether access is allowed; its Policy and WasUnreadable flag
        // are read right after.
        var opened = new ScreenPolicyStore(storage, access is ScreenAccess.Allowed);
        store = opened;
        Access = access;
        Policy = opened.Policy;
        Notice = opened.WasUnreadable
            ? "Прежние настройки управления программами прочитать не удалось: оно выключено, список программ пуст."
            : null;
        RebuildRows();

        // IsActive is read after Access and Policy are set, so an enabled stored policy starts
        // control at once.
        if (IsActive)
        {
            await ActivateAsync();
        }
    }

    public async Task ShutDownAsync()
    {
        // Subscriptions are disposed first, so no new updates get posted during teardown.
        foreach (var observer in observers)
        {
            observer.Dispose();
        }
        observers.Clear();

        var wasRunning = parts;
        if (wasRunning is not null)
        {
            // The session is stopped and the bridge finished before the parts themselves are
            // stopped.
            StopControl();
            await bridge.FinishAsync();
            wasRunning.Stop();
        }

        bridge.Uninstall();
        parts = null;
        store = null;
        enabledChats.Clear();
        running = [];
        Access = ScreenAccess.SignedOut;
        Policy = new ScreenPolicy();
        Apps = [];
        Candidates = [];
        Requests = [];
        Control = new ControlSnapshot();
        Notice = null;
        // Called explicitly because the setters above skip StateChanged when Access and Policy
        // were already equal, yet the cleared toggle set must still reach the chat gate.
        StateChanged();
    }

    private Task ActivateAsync()
    {
        // Nothing new is created if parts already exist, including after SetEnabledAsync(false),
        // or if there is no store or no factory.
        if (parts is not null
            || store is not { } opened
            || dependencies.MakeParts is not { } makeParts)
        {
            return Task.CompletedTask;
        }

        // The delegate reads opened.Effective at each call, not once here, so later saves to this
        // store can be seen.
        var created = makeParts(() => Task.FromResult(opened.Effective), journal);
        parts = created;
        created.Start();
        bridge.Install(new ScreenBridgeParts(created.Executor, created.Approvals, created.Control));
        observers.Add(created.Approvals.Subscribe(current => post(() =>
        {
            // Updates posted by parts that were since cleared by ShutDownAsync are dropped by this
            // reference check.
            if (ReferenceEquals(parts, created))
            {
                Requests = current;
            }
        })));
        observers.Add(created.Control.Subscribe(snapshot => post(() =>
        {
            if (ReferenceEquals(parts, created))
            {
                Control = snapshot;
            }
        })));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Built anew on each read from the current properties; UnavailableReason is set only for a
    /// Refused access.
    /// </summary>
    public ScreenSettingsState SettingsState => new()
    {
        UnavailableReason = (Access as ScreenAccess.Refused)?.Reason,
        IsEnabled = IsActive,
        AllowsAllApps = Policy.AllowsAllApps,
        AllAppsLevel = Policy.AllAppsLevel,
        Apps = Apps,
        Candidates = Candidates,
        Notice = Notice,
    };

    public async Task SetEnabledAsync(bool isOn)
    {
        // Repeating the current value is ignored, so neither saving nor AvailabilityChanged
        // happens.
        if (Access is not ScreenAccess.Allowed
            || isOn == Policy.IsEnabled)
        {
            return;
        }

        Save(Policy with { IsEnabled = isOn });
        if (isOn)
        {
            await ActivateAsync();
        }
        else
        {
            // Включение в каждом диалоге сбрасывается: работа не возобновляется сама, когда человек снова сдвинет
            // переключатель.
            enabledChats.Clear();
            // Save already raised StateChanged, but before the set was cleared; this call pushes
            // the empty set into the gate.
            StateChanged();
            StopControl();
            await bridge.FinishAsync();
        }

        // Raised after activation or after finishing, with IsActive, which is false after
        // switching off.
        AvailabilityChanged?.Invoke(IsActive);
    }

    public void SetAllApps(bool isOn)
    {
        if (Access is not ScreenAccess.Allowed
            || isOn == Policy.AllowsAllApps)
        {
            return;
        }

        // An older notice is cleared first; Save may replace it with a write error.
        Notice = null;
        Save(Policy with { AllowsAllApps = isOn });
    }

    public void SetAllAppsLevel(ScreenAccessLevel level)
    {
        if (Access is not ScreenAccess.Allowed
            || level == Policy.AllAppsLevel)
        {
            return;
        }

        Save(Policy with { AllAppsLevel = level });
    }

    /// Программа попадает в политику один раз по идентификатору пакета. Закрытые программы и собственная программа
    /// не добавляются.
    public void Add(ScreenApplication application)
    {
        if (Access is not ScreenAccess.Allowed)
        {
            return;
        }
        // Closed applications are refused with a notice and never reach the policy.
        if (ClosedApplications.Reason(application.BundleId, application.Name, application.IsOwnProcess) is { } closed)
        {
            Notice = $"Программу «{application.Name}» добавить нельзя — {ClosedReasons.Explanation(closed)}.";
            return;
        }

        // A grant already present for this bundle id ends the call silently, so no duplicate is
        // added.
        if (Policy.Grant(application.BundleId) is not null)
        {
            return;
        }
        // Keeps the application findable by Id in RebuildRows even when it was chosen from
        // installed programs and is not running.
        if (running.All(item => item.Id != application.Id))
        {
            running.Add(application);
        }

        Notice = null;
        Save(Policy with
        {
            Apps = [.. Policy.Apps, new AppGrant(application.BundleId, ScreenAccessLevel.Act)],
        });
    }

    /// Кнопка «Добавить» у запущенной программы из списка кандидатов.
    public void AddCandidate(string id)
    {
        // An id not in the last running snapshot is ignored.
        var application = running.FirstOrDefault(item => item.Id == id);
        if (application is not null)
        {
            Add(application);
        }
    }

    /// Выбор установленной программы, как кнопкой «Добавить» в Настройках.
    public async Task ChooseApplicationAsync()
    {
        if (Access is not ScreenAccess.Allowed)
        {
            return;
        }

        // A null result, such as a cancelled choice, adds nothing; Add checks Access again after
        // the await.
        if (await dependencies.Applications.Choose() is { } application)
        {
            Add(application);
        }
    }

    /// По идентификатору, а не по индексу.
    public void Remove(string appId)
    {
        // Unlike the setters above, no Access check is made here; every grant with that id is
        // removed, and an unknown id saves nothing.
        var apps = Policy.Apps.Where(grant => grant.Id != appId).ToList();
        if (apps.Count == Policy.Apps.Count)
        {
            return;
        }

        Save(Policy with { Apps = apps });
    }

    public void SetLevel(ScreenAccessLevel level, string appId)
    {
        var grant = Policy.Apps.FirstOrDefault(grant => grant.Id == appId);
        // Only the first matching grant is compared; if it already has this level, nothing is
        // saved.
        if (grant is null
            || grant.Level == level)
        {
            return;
        }

        Save(Policy with
        {
            Apps = [.. Policy.Apps.Select(grant => grant.Id == appId ? grant with { Level = level } : grant)],
        });
    }

    /// Список программ берётся заново при каждом возврате в Настройки.
    public void Refresh()
    {
        if (Access is not ScreenAccess.Allowed)
        {
            return;
        }

        // Replaces the whole snapshot, so entries that Add appended drop out unless they are still
        // running.
        running = [.. dependencies.Applications.Running()];
        RebuildRows();
    }

    private void Save(ScreenPolicy changed)
    {
        // Policy changes before the write, so the new settings stay in effect even if the file is
        // not saved.
        Policy = changed;
        try
        {
            // Only IOException is turned into a Notice.
            store?.Save(changed);
        }
        catch (IOException reason)
        {
            // Снимок уже вступил в силу: останавливать сеанс из-за недозаписанного файла настроек — более дорогая
            // ошибка, чем сообщение.
            Notice = $"Не удалось сохранить настройки управления программами: {reason.Message}";
        }

        RebuildRows();
    }

    private void RebuildRows()
    {
        // A non-allowed account shows no rows at all.
        if (Access is not ScreenAccess.Allowed)
        {
            Apps = [];
            Candidates = [];
            return;
        }

        Apps = [.. Policy.Apps.Select(grant =>
        {
            // The local name hides the field, so the field is reached through this; the running
            // snapshot is tried by Id, then installed programs by bundle id.
            var running = this.running.FirstOrDefault(item => item.Id == grant.Id)
                ?? dependencies.Applications.Installed(grant.BundleId);

            var rowPath = running?.Path;
            // With neither lookup succeeding, the bundle id becomes the title and the path stays
            // null.
            var rowTitle = running?.Name ?? grant.BundleId;
            var id = grant.Id;
            var level = grant.Level;
            var isRunning = running is not null;
            // IsOwnProcess counts as false when the application was not found.
            var closed = ClosedApplications.Reason(grant.BundleId, rowTitle, running?.IsOwnProcess ?? false);
            return new ScreenAppRow(id, rowTitle, level, rowPath, isRunning, closed is { } closedReason ? ClosedReasons.Explanation(closedReason) : null);
        })];
        // Candidates are running applications without a grant, sorted by name ignoring case under
        // the current culture; closed ones stay listed with their explanation.
        Candidates = [.. running
            .Where(application => Policy.Grant(application.BundleId) is null)
            .OrderBy(application => application.Name, StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true))
            .Select(application => new ScreenAppCandidate(application.Id, application.Name, application.Path, ClosedApplications.Reason(application.BundleId, application.Name, application.IsOwnProcess) is { } closedReason ? ClosedReasons.Explanation(closedReason) : null))];
    }

    /// Состояние переключателя управления программами в диалоге.
    public ScreenChoice Choice(string? chat, bool isReadOnly, ScreenLinkState link, bool hasDevice)
    {
        if (chat is null
            || isReadOnly)
        {
            return ScreenChoice.Hidden;
        }

        var isLinkGone = link is ScreenLinkState.Disabled or ScreenLinkState.UpdateRequired;
        if (!IsActive)
        {
            // Even when inactive, the SettingsOff hint is given only if turning it on in settings
            // would help: the account is allowed, a device exists and the link is usable.
            var reason = Access is ScreenAccess.Allowed && hasDevice && !isLinkGone ? (ScreenOffReason?)ScreenOffReason.SettingsOff : null;
            return new ScreenChoice(ScreenChoiceState.Hidden, false, reason);
        }

        switch (link)
        {
            case ScreenLinkState.Disabled:
                return ScreenChoice.Unavailable("Работа с этим компьютером выключена администратором или устройство отключено. Пока это так, ассистент не может управлять программами.");

            case ScreenLinkState.UpdateRequired:
                return ScreenChoice.Unavailable("Нейроключ нужно обновить: с этой версией сервер не работает с компьютером.");
        }

        if (!hasDevice)
        {
            return ScreenChoice.Unavailable("Этот компьютер ещё не на связи с сервером. Управление программами станет доступно, когда связь появится.");
        }

        // All is true on an empty list, so with no grants, or only closed ones, and all apps not
        // allowed, the result is NoApps.
        if (!Policy.AllowsAllApps && Apps.All(app => app.ClosedReason is not null))
        {
            return ScreenChoice.Unavailable("В списке разрешённых программ пусто. Добавьте программы в настройках: ассистент видит только их.", ScreenOffReason.NoApps);
        }

        // Available but off in this chat carries ChatOff as the reason.
        var isOn = enabledChats.Contains(chat);
        return new ScreenChoice(ScreenChoiceState.Available, isOn, isOn ? null : ScreenOffReason.ChatOff);
    }

    public bool IsOn(string chat) => IsActive
        && enabledChats.Contains(chat);

    public void SetOn(bool isOn, string chat)
    {
        if (!IsActive)
        {
            return;
        }
        if (isOn)
        {
            // StateChanged runs only when the set really changed.
            if (enabledChats.Add(chat))
            {
                StateChanged();
            }
        }
        else
        {
            if (enabledChats.Remove(chat))
            {
                StateChanged();
                // The turn end is started but not awaited.
                _ = bridge.TurnEndedAsync(chat);
            }
        }
    }

    /// Чат переименовался. Тумблер, включённый до этого, не должен остаться на имени, под которым чата уже нет.
    public void MoveChoice(string old, string renamed)
    {
        // Only a chat that was switched on is moved; if the new name is already on, the set keeps
        // one entry and StateChanged still runs.
        if (!enabledChats.Remove(old))
        {
            return;
        }
        enabledChats.Add(renamed);
        StateChanged();
    }

    /// <summary>
    /// Filters by chat id and wraps each request in a new row at every call.
    /// </summary>
    public IReadOnlyList<ScreenRequestRow> RequestsOf(string chatId) => [.. Requests
        .Where(request => request.ChatId == chatId)
        .Select(request => new ScreenRequestRow(request))];

    /// Все запросы подтверждения, для заметки в настройках.
    public IReadOnlyList<ScreenRequestRow> AllRequests => [.. Requests.Select(request => new ScreenRequestRow(request))];

    /// Решение человека по запросу подтверждения.
    public void Answer(string requestId, bool allow) => bridge.Answer(requestId, allow ? ScreenApprovalAnswer.Approve : ScreenApprovalAnswer.Deny);

    /// Кнопка «Остановить управление».
    public void Stop() => StopControl();

    /// Останавливает текущий сеанс управления, если он ещё идёт.
    private void StopControl()
    {
        // Nothing happens with no parts or with a session already Stopped.
        if (parts is not { } running
            || running.Control.Snapshot.Phase is ControlPhase.Stopped)
        {
            return;
        }

        running.Control.Stop();
    }

    /// Кнопка «Продолжить» на паузе.
    public void Resume() => parts?.Control.Resume();

    /// Конец хода в диалоге.
    public Task TurnEndedAsync(string chatId) => bridge.TurnEndedAsync(chatId);

    /// Экран заблокирован или разблокирован; блокировка считается вмешательством человека.
    public void SetScreenLocked(bool locked)
    {
        if (locked)
        {
            // The intervention reaches control before the bridge learns of the lock; unlocking
            // only informs the bridge.
            parts?.Control.UserIntervened(InterventionKind.Action);
        }

        bridge.SetScreenLocked(locked);
    }

    /// Пузырь сеанса управления с именем программы.
    public ActionSummary? Session
    {
        get
        {
            // No bubble when control is hidden or has no target application.
            if (!Control.IsVisible
                || Control.Target is not { } target)
            {
                return null;
            }

            // Paused or waiting for the person both show as WaitingForApproval; otherwise the
            // bubble is Running.
            var busy = Control.Phase is ControlPhase.Paused || Control.IsWaitingForPerson;
            // For an application named Notes that is paused, the title is На паузе: программа
            // «Notes».
            var title = (Control.Phase is ControlPhase.Paused ? "На паузе: программа «" : "Работает с программой «") + target.ApplicationName + "»";
            // The fixed id screen-session keeps one session bubble, updated in place.
            return new ActionSummary("screen-session", ActionKind.Screen, title)
            {
                State = busy ? ActionState.WaitingForApproval : ActionState.Running,
            };
        }
    }
}
