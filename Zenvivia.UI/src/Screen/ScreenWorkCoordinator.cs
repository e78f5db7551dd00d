using Zenvivia.Core.ToolActions;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using System.ComponentModel;
using Zenvivia.Core;
using Zenvivia.Core.Chat;
using Zenvivia.Core.Screen;
using Zenvivia.UI.Activity;
using Zenvivia.UI.Chat;
using Zenvivia.UI.Local;
using Zenvivia.UI.MenuBar;
using Zenvivia.UI.Settings.Tabs;

namespace Zenvivia.UI.Screen;

/// <summary>Связывает экран с окном чата и агентами: включение, отчёт о делах, запросы разрешений, полоса
/// и настройки. Выбор включения относится к разговору, в котором он был сделан</summary>
public sealed class ScreenWorkCoordinator : IDisposable
{
    /// <summary>Возможность экрана в составе выданного плана</summary>
    public const string ScreenFeature = "desktop_screen";

    /// <summary>Причина отказа, когда возможность не выдана планом</summary>
    public const string RefusedByAdministrator = "Управление программами выключил администратор вашей организации.";

    /// <summary>Причина отказа, когда возможность выдана, а работа с компьютером выключена</summary>
    public const string RefusedWithoutLocalWork = "Управление программами работает через связь этого компьютера с сервером, а работа с компьютером выключена для вашей учётной записи. Её включает администратор организации.";

    /// <summary>Причина отказа, когда управление не удалось запустить на этом компьютере</summary>
    public const string StartFailure = "Управление программами на этом компьютере запустить не удалось.";

    static int lastRouteSerial;

    readonly LocalWorkCoordinator work;
    readonly Func<OpenChat> chat;
    string? stopKeyTitle;
    SettingsRoute? route;

    public ScreenWorkCoordinator(ScreenWorkModel model, LocalWorkCoordinator work, Func<OpenChat> chat,
                                 ScreenStripState? strip = null)
    {
        Model = model;
        Strip = strip ?? new ScreenStripState();
        this.work = work;
        this.chat = chat;
        model.SetFullAccess(work.IsFullAccess);
        work.ScreenRequests = Requests;
        work.AnswerScreen = Answer;
        work.ScreenMark = () => Mark;
        work.ScreenTurnEnded = TurnEnded;
        work.ScreenChatCreated = ChatCreated;
        work.StopScreen = model.Stop;
        work.ScreenMenuBar = MenuBar;
        work.Changed += SyncChoice;
        model.PropertyChanged += OnModelChanged;
        model.AvailabilityChanged += OnAvailabilityChanged;
        Strip.ToggleRequested += Toggle;
        Strip.SettingsRequested += RequestSettings;
        // This runs last, after every hook is in place, so the strip shows the open conversation
        // before any event arrives.
        SyncChoice();
    }

    public ScreenWorkModel Model { get; }
    public ScreenStripState Strip { get; }

    /// <summary>Источник менялся — окну заново читать панели</summary>
    public event Action? Changed;

    /// <summary>Запрос перейти к настройкам экрана</summary>
    public event Action? SettingsRequested;

    public void Dispose()
    {
        Strip.ToggleRequested -= Toggle;
        Strip.SettingsRequested -= RequestSettings;
        Model.AvailabilityChanged -= OnAvailabilityChanged;
        Model.PropertyChanged -= OnModelChanged;
        work.Changed -= SyncChoice;
        // The hooks are cleared so the local work coordinator never calls into a disposed
        // coordinator.
        work.ScreenRequests = null;
        work.AnswerScreen = null;
        work.ScreenMark = null;
        work.ScreenTurnEnded = null;
        work.ScreenChatCreated = null;
        work.StopScreen = null;
        work.ScreenMenuBar = null;
        // After disposal the model grants no full access, whatever the local work coordinator
        // reports.
        Model.SetFullAccess(_ => false);
    }

    /// <summary>Доступ к экрану по выданному плану: без возможности экрана или без работы с компьютером —
    /// отказ со своей причиной</summary>
    public static ScreenAccess AccessFor(FeatureAccess access)
    {
        if (!access.IsFeatureAvailable(ScreenFeature)) return new ScreenAccess.Refused(RefusedByAdministrator);
        // The plan's screen feature is checked first, so a plan missing both features gives the
        // administrator reason. Screen work also needs desktop_files to be granted.
        if (!access.IsFeatureAvailable("desktop_files")) return new ScreenAccess.Refused(RefusedWithoutLocalWork);
        return new ScreenAccess.Allowed();
    }

    /// <summary>Настраивает экран; при сбое останавливает начатое и показывает причину</summary>
    public async Task ConfigureAsync(string storage, FeatureAccess access)
    {
        try
        {
            await Model.ConfigureAsync(storage, AccessFor(access));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            try
            {
                // A failed shutdown is swallowed so the notice reports the error that stopped
                // configuration.
                await Model.ShutDownAsync();
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
            }
            // The notice is the StartFailure text, a space, then the error message.
            Model.Notice = $"{StartFailure} {error.Message}";
        }
    }

    public Task ShutDownAsync() => Model.ShutDownAsync();

    /// <summary>
    /// The capability is passed to local work before the strip choice is recomputed.
    /// </summary>
    void OnAvailabilityChanged(bool isActive) { work.Local.SetScreenCapability(isActive); SyncChoice(); }

    void OnModelChanged(object? sender, PropertyChangedEventArgs change)
    {
        switch (change.PropertyName)
        {
            case nameof(ScreenWorkModel.Requests):
                // Local work hears of changed requests before the window rereads its panels.
                work.ScreenChanged();
                Changed?.Invoke();
                break;
            case nameof(ScreenWorkModel.Session):
                Changed?.Invoke();
                break;
            case nameof(ScreenWorkModel.IsActive) or nameof(ScreenWorkModel.Apps):
                SyncChoice();
                break;
        }
    }

    /// <summary>Ключ выбора включения разговорa. Новый разговор ещё не создан — выбор привязан к агенту,
    /// для которого его открыли</summary>
    static string? ChatKey(OpenChat open) =>
        open.ChatId is not null ? open.ChatId
        : open.NewAgentId is not null ? NewAgentChatKey(open.NewAgentId)
        : null;

    /// <summary>Ключ выбора включения нового разговорa с агентом</summary>
    internal static string NewAgentChatKey(string agentId) => $"new-agent:{agentId}";

    /// <summary>
    /// Any link kind other than Disabled or UpdateRequired counts as usable.
    /// </summary>
    ScreenChoice Choice(OpenChat open) => Model.Choice(ChatKey(open), open.IsReadOnly,
        work.Local.State.Link.Kind switch
        {
            LinkStateKind.Disabled => ScreenLinkState.Disabled,
            LinkStateKind.UpdateRequired => ScreenLinkState.UpdateRequired,
            _ => ScreenLinkState.Usable,
        },
        work.Local.State.Device is not null);

    /// <summary>Собирает состояние полоски к текущему открытому разговору</summary>
    void SyncChoice() => Strip.Choice = Choice(chat());

    /// <summary>Включение и выключение с полоски для открытого разговора</summary>
    void Toggle(bool isOn)
    {
        var open = chat();
        var key = ChatKey(open);
        // Switching only applies while the choice is Available. Otherwise the click is ignored and
        // the strip is not resynced.
        if (key is null || Choice(open).State != ScreenChoiceState.Available) return;
        Model.SetOn(isOn, key);
        SyncChoice();
    }

    /// <summary>Текст горячей клавиши остановки. Присвоенное сюда видит и строка настроек, и полоска</summary>
    public string? StopKeyTitle
    {
        get => stopKeyTitle;
        set
        {
            stopKeyTitle = value;
            // A null title is not passed on, so the strip keeps the last non-null one.
            if (value is not null) Strip.StopKeyTitle = value;
        }
    }

    /// <summary>Разметка текущего выбора для ответа: включён ли экран на этом устройстве и почему выключен</summary>
    public ScreenTurnMark Mark
    {
        get
        {
            var choice = Choice(chat());
            var device = work.Local.State.Device?.Id;
            // isOn carries the device id only when the choice is available and on. With no device
            // it stays null.
            var isOn = choice is { State: ScreenChoiceState.Available, IsOn: true } ? device : null;
            // An off mark needs both a reason and a device.
            var off = choice.OffReason is { } reason && device is not null ? new ScreenOffMark(device, reason) : null;
            return new ScreenTurnMark(isOn, off);
        }
    }

    /// <summary>Ответ в разговоре завершился</summary>
    void TurnEnded(string chatId) => Model.TurnEndedAsync(chatId);

    /// <summary>Сервер создал разговор для нового листа агента — выбор переезжает на него</summary>
    void ChatCreated(string agentId, string chatId) => Model.MoveChoice(NewAgentChatKey(agentId), chatId);

    /// <summary>Запросы разрешений экрана в разговоре</summary>
    IReadOnlyList<PermissionRequest> Requests(string chatId)
    {
        var all = new List<PermissionRequest>();
        // A new list is built on each call, so callers never see later changes to the model's
        // rows.
        all.AddRange(Model.RequestsOf(chatId).Select(row => row.ToPermissionRequest()));
        return all.AsReadOnly();
    }

    /// <summary>Решение по запросу разрешения</summary>
    void Answer(PermissionRequest request, bool allow) => Model.Answer(request.Id, allow);

    /// <summary>Строки меню дополняются запросами экрана и его текущей работой</summary>
    MenuBarState MenuBar(MenuBarState state)
    {
        var requests = Model.AllRequests;
        // The menu state is rebuilt only when screen requests exist.
        if (requests.Count > 0)
            state = state with { Requests = [.. state.Requests, .. requests.Select(row => row.ToPermissionRequest())] };
        var session = Model.Session;
        // The session is added only when no screen action is already running, so it is not listed
        // twice.
        if (session is not null && state.Running.All(action => action.Kind != ActionKind.Screen))
            state = state with { Running = [.. state.Running, session] };
        return state;
    }

    /// <summary>В настройки — с полоски и из меню: окно переходит к вкладке экрана. Номер хода запоминается и
    /// доставляется при показе вкладок</summary>
    void RequestSettings()
    {
        // The serial is static and shared by all coordinators. Each request gets a new number, so
        // two requests for the same tab still differ.
        route = new SettingsRoute(SettingsTab.Screen, ++lastRouteSerial);
        SettingsRequested?.Invoke();
    }

    /// <summary>Подключает вкладку экрана к содержимому вкладок и, если путь привёл сюда, переносит указатель</summary>
    public void ShowIn(SettingsTabsModel tabs)
    {
        // The view and its handler are created once per tabs model. Later calls only deliver a
        // pending route.
        if (tabs.ScreenContent is null)
        {
            var view = ScreenSettingsViewModel.For(Model);
            if (StopKeyTitle is { } stop) view.StopKeyTitle = stop;
            tabs.ScreenContent = SettingsContent(view);
            // Вкладка перечитывается при каждом переходе на неё
            tabs.PropertyChanged += (_, change) =>
            {
                if (change.PropertyName is nameof(SettingsTabsModel.Tab) && tabs.IsScreen) Model.Refresh();
            };
            // The handler fires only on later tab changes, so a screen tab that is already shown
            // is refreshed here.
            if (tabs.IsScreen) Model.Refresh();
        }
        if (route is not { } value) return;
        // The route is cleared before use, so it is delivered once.
        route = null;
        tabs.State = tabs.State with { Route = value };
    }

    public static Control SettingsContent(ScreenSettingsViewModel view) =>
        new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new ScreenSettingsView { DataContext = view, Margin = new Avalonia.Thickness(24) } };
}

/// <summary>Части функции экрана: управление, посредник разрешений, исполнитель, запуск и остановка</summary>
public sealed record ScreenParts(ScreenControl Control, ScreenApprovalBroker Approvals, ScreenExecutor Executor,
                                 Action Start, Action Stop);

/// <summary>Одно приложение для `open_app`</summary>
public sealed record ScreenApplication(string BundleId, string Name, string? Path = null,
                                       bool IsOwnProcess = false)
{
    /// <summary>
    /// The bundle id compared case-insensitively, e.g. "Com.App" gives "com.app".
    /// </summary>
    public string Id => BundleId.ToLowerInvariant();
}

/// <summary>Источники приложений для `open_app`: запущенные, установленные по идентификатору и выбор
/// пользователем</summary>
public sealed record ScreenApplicationCatalog(Func<IReadOnlyList<ScreenApplication>> Running,
                                              Func<string, ScreenApplication?> Installed,
                                              Func<Task<ScreenApplication?>> Choose)
{
    /// <summary>
    /// Nothing is running or installed, and choosing yields null.
    /// </summary>
    public static readonly ScreenApplicationCatalog Empty = new(
        () => Array.Empty<ScreenApplication>(), _ => null, () => Task.FromResult<ScreenApplication?>(null));
}
