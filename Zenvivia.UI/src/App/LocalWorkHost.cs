/*
 * Hosts the local folder work behind the shell. It builds the local model, the work coordinator
 * and the screen coordinator around one platform dialog bridge, and wires their events to shell
 * alerts, the inspector, the settings tabs and the menu bar. Start, stop and cleanup steps are
 * chained through a single task, so each step waits for the previous one; Settled exposes the end
 * of that chain. Starting resolves the work folder off the UI thread, configures the screen,
 * creates the environment through services.Local and hands it to Work, while Shutdown skips the
 * chain and waits a bounded time.
 */
using Zenvivia.Core;
using Zenvivia.Core.Chat;
using Zenvivia.Core.Local;
using Zenvivia.Core.Screen;
using Zenvivia.UI.Activity;
using Zenvivia.UI.Local;
using Zenvivia.UI.MenuBar;
using Zenvivia.UI.Screen;
using Zenvivia.UI.Settings;
using Zenvivia.UI.Settings.Tabs;
using Zenvivia.UI.Shell;
using LocalEnvironmentException = Zenvivia.UI.Local.LocalEnvironmentException;
using LocalEnvironmentState = Zenvivia.UI.Local.LocalEnvironmentState;

namespace Zenvivia.UI.App;

/// <summary>
/// Клиент локальной работы и её сессионные куски оболочки: вход, поток прогонов, файловая
/// работа и вкладки. Прогоны выполняются вне UI-потока внутри локального движка.
/// </summary>
public sealed class LocalWorkHost
{
    /// <summary>
    /// Shutdown waits at most this long for the environment to close; after that, exit proceeds
    /// while the close keeps running on the thread pool.
    /// </summary>
    private static readonly TimeSpan ShutdownPatience = TimeSpan.FromSeconds(2);

    private readonly ShellViewModel shell;
    private readonly AppServices services;
    private readonly Func<FeatureAccess> access;
    private readonly Func<bool> isLicensed;
    private readonly Func<LocalWorkCoordinator, SettingsState> settingsState;
    private readonly ScreenshotOutbox screenshots;
    /// <summary>
    /// Set once by Ready; until then LicenseChanged is ignored, and the file-availability callback
    /// given to Work returns null instead of true or false.
    /// </summary>
    private bool isReady;
    /// <summary>
    /// Set by Close or Shutdown and never cleared; every handler and start step checks it after
    /// each await.
    /// </summary>
    private bool isClosed;
    /// <summary>
    /// Set only after a successful start; StopAsync and Shutdown take it and null it, so only one
    /// of them closes a given environment.
    /// </summary>
    private ILocalEnvironment? environment;
    /// <summary>
    /// Read by Platform.Reveal in preference to the requested directory; stopping does not clear
    /// it.
    /// </summary>
    private string? storageDirectory;
    /// <summary>
    /// Tabs from the last OpenSettings call; they count as open only while shell.SettingsTabs is
    /// this same instance.
    /// </summary>
    private SettingsTabsModel? openTabs;
    /// <summary>
    /// Last state, rules and attachment pushed out by Sync, compared by reference to skip repeated
    /// updates.
    /// </summary>
    private (LocalEnvironmentState LocalState, IReadOnlyList<RuleRow> Rules, bool IsAttached)? shown;

    internal bool IsReady => isReady;

    // Старт и стоп выполняются строго по очереди: при частом переключении лицензии частичный старт оставил бы прогон
    // неподключённым.
    private Task change = Task.CompletedTask;

    public LocalWorkHost(
        ShellViewModel shell,
        AppServices services,
        Func<OpenChat> chat,
        Func<FeatureAccess> access,
        Func<bool> isLicensed,
        Func<LocalWorkCoordinator, SettingsState> settingsState,
        Func<IFolderPicker>? folderPicker = null,
        Func<IFolderRevealer>? folderRevealer = null,
        Action<Action>? post = null,
        ScreenWorkModel? screen = null,
        Func<string?>? stopShortcut = null,
        ScreenshotOutbox? screenshots = null)
    {
        this.shell = shell;
        this.services = services;
        this.access = access;
        this.isLicensed = isLicensed;
        this.settingsState = settingsState;
        // Without an explicit outbox, the shared one is used, so its upload hook is set and
        // cleared here.
        this.screenshots = screenshots ?? ScreenshotOutbox.Shared;
        // One Platform instance serves as both the folder picker and the revealer.
        Platform adapter = new(this, folderPicker, folderRevealer);
        Local = new(adapter, adapter, post);
        Work = new(Local, chat, () => isReady ? access().IsFeatureAvailable("desktop_files") : null,
            shell.ShowAlert, shell.Composer.LocalWork);
        Screen = new ScreenWorkCoordinator(
            screen ?? new ScreenWorkModel(null, post), Work, chat, shell.Composer.ScreenStrip)
        {
            StopKeyTitle = stopShortcut?.Invoke(),
        };
        // Initial menu snapshot; after this only SyncMenuBar replaces it.
        MenuBar = Work.MenuBar(true);
        shell.IsInspectorPresented = false;
        // Назначение ключа происходит в фоне, поэтому «устройство готово» поднимает сеанс по его событию, а не
        // только при входе.
        Local.OnDeviceKnown = BindSession;
        Local.Changed += ShowFailure;
        Work.Changed += Sync;
        Work.FullAccessRequested += shell.FullAccess.Ask;
        Work.RequestArrived += ShowInspector;
        Screen.Changed += SyncMenuBar;
        Screen.SettingsRequested += ShowScreenSettings;
        // Fills the shell activity and the shown snapshot before any event fires.
        Sync();
    }

    public LocalWorkModel Local { get; }

    public LocalWorkCoordinator Work { get; }

    public ScreenWorkCoordinator Screen { get; }

    public MenuBarState MenuBar { get; private set; }

    /// <summary>Пункты меню ОС сменились.</summary>
    public event Action? MenuBarChanged;

    public string? RunnerId => Local.RunnerId;

    public bool HasFolder(string workspaceId) => Local.FolderPath(workspaceId) is not null;

    public Task<string?> ChooseFolderAsync(string message) => Local.ChooseFolderAsync(message);

    public Task BindFolderAsync(string path, string workspaceId) => Local.BindFolderAsync(path, workspaceId);

    /// <summary>
    /// Only the first call has an effect; it starts work only if a license is already present.
    /// </summary>
    public void Ready()
    {
        if (isClosed || isReady)
        {
            return;
        }

        isReady = true;
        Work.ChatChanged();
        if (isLicensed())
        {
            Start();
        }
    }

    public void LicenseChanged(bool allowed)
    {
        // Before Ready the license is ignored, because Ready checks it itself.
        if (isClosed || !isReady)
        {
            return;
        }

        if (allowed)
        {
            Start();
        }
        else
        {
            Stop();
        }
    }

    public void Start() => Enqueue(StartAsync);

    public void Stop() => Enqueue(StopAsync);

    /// <summary>
    /// Awaiting this waits for every step queued so far, but not for steps queued later.
    /// </summary>
    public Task Settled => change;

    /// <summary>Последнее закрытие окна: остановить работу и освободить координаторы.</summary>
    public void Close()
    {
        if (isClosed)
        {
            return;
        }

        isClosed = true;
        // StopAsync does not check isClosed, so the stop still runs; a start queued earlier
        // returns at its next isClosed check.
        Stop();
        // Очистка встаёт в очередь после стопа.
        Enqueue(() =>
        {
            Screen.Dispose();
            Work.Dispose();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Выход из приложения: среда останавливается синхронно, но не дольше отведённого времени.
    /// Загрузка скриншотов отключается.
    /// </summary>
    public void Shutdown()
    {
        isClosed = true;
        screenshots.SetUpload(null);
        // The returned task is not awaited.
        Screen.ShutDownAsync();
        if (environment is not ILocalEnvironment running)
        {
            return;
        }

        // Cleared before waiting, so a stop still in the chain finds no environment and does not
        // dispose it again.
        environment = null;
        try
        {
            // A timeout makes Wait return false and is ignored; a failure in CloseAsync arrives
            // wrapped in AggregateException.
            Task.Run(() => CloseAsync(running)).Wait(ShutdownPatience);
        }
        catch (AggregateException)
        {
            // Сбой остановки не мешает выходу.
        }
    }

    /// <summary>
    /// Each step awaits the previous task and catches its own failures, so the chain never faults.
    /// For example, Start, Stop, Start in quick succession run strictly in that order.
    /// </summary>
    private void Enqueue(Func<Task> step)
    {
        Task previous = change;
        // Replaced before any await, so the next Enqueue chains onto this step.
        change = Run();
        return;

        async Task Run()
        {
            await previous;
            try
            {
                await step();
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // Сбой шага не прерывает очередь.
            }
        }
    }

    private async Task StartAsync()
    {
        // Once attached, a repeated Start is a no-op.
        if (isClosed || Local.IsAttached || services.Local is not { } setup)
        {
            return;
        }

        // The license is checked again, because it may have changed while the step waited in the
        // chain.
        if (!isLicensed())
        {
            return;
        }

        // Снимок доступа берётся до первого ожидания.
        FeatureAccess rights = access();
        // Скриншоты загружаются на сервер как файлы.
        FilesService files = new(services.Api);
        // Installed before the file-access check, and removed by StopAsync; the callback returns
        // the Id of the uploaded file.
        screenshots.SetUpload(async (name, png, cancellation) =>
            (await files.UploadAsync(name, "image/png", png, cancellation).ConfigureAwait(false)).Id);
        string? storage;
        try
        {
            storage = await Task.Run(() => setup.StorageDirectory(services));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Без папки работы экран не настраивается и не передаётся среде; сама среда всё равно пробует запуститься.
            storage = null;
        }

        // The window may have closed during the await.
        if (isClosed)
        {
            return;
        }

        if (storage is not null)
        {
            await Screen.ConfigureAsync(storage, rights);
        }

        // Без файлового доступа работа не включается.
        if (isClosed || !rights.IsFeatureAvailable("desktop_files"))
        {
            return;
        }

        // Управление экраном передаётся среде, только если известна папка работы.
        LocalScreen? controls = storage is null
            ? null
            : new(new ScreenActionAdapter(Screen.Model.Bridge), Screen.Model.IsActive);
        LocalWork engine;
        try
        {
            // Создание среды не выполняем на UI-потоке.
            engine = await Task.Run(() => setup.Create(services, controls));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (!isClosed)
            {
                // Only a LocalEnvironmentException carries a message meant for the user; any other
                // error gets the generic text.
                shell.ShowAlert(error is LocalEnvironmentException presentable
                    ? presentable.Message : "Не удалось запустить работу с папками на этом компьютере.");
            }

            return;
        }

        if (isClosed)
        {
            // Окно уже закрыто: созданную среду сразу закрываем.
            await CloseAsync(engine.Environment);
            return;
        }

        // Kept so that StopAsync and Shutdown can close this environment later.
        environment = engine.Environment;
        storageDirectory = engine.StorageDirectory;
        await Work.StartAsync(engine.Environment, engine.StorageDirectory);
        // Экран могли включить или выключить, пока среда запускалась.
        if (controls is not null && controls.IsOn != Screen.Model.IsActive)
        {
            Local.SetScreenCapability(Screen.Model.IsActive);
        }
    }

    private async Task StopAsync()
    {
        // Take-and-clear: a second stop finds null and only stops Work and the screen again.
        ILocalEnvironment? stopped = environment;
        environment = null;
        screenshots.SetUpload(null);
        try
        {
            await Work.StopAsync();
        }
        finally
        {
            try
            {
                // Среда освобождается, даже если остановка работы не удалась.
                if (stopped is IAsyncDisposable disposable)
                {
                    await disposable.DisposeAsync();
                }
            }
            finally
            {
                // The nested finally shuts the screen down even if disposal throws; that error
                // then reaches Enqueue's catch.
                await Screen.ShutDownAsync();
            }
        }
    }

    /// <summary>
    /// Used for environments that Work never received, or for the one taken by Shutdown; it stops
    /// the environment before disposing it.
    /// </summary>
    private static async Task CloseAsync(ILocalEnvironment closed)
    {
        await closed.StopAsync().ConfigureAwait(false);
        if (closed is IAsyncDisposable disposable)
        {
            await disposable.DisposeAsync().ConfigureAwait(false);
        }
    }

    // Привязка устройства к сеансу идёт в фоне.
    private void BindSession(string deviceId)
    {
        // The auth service is read on the calling thread, and the binding runs fire-and-forget.
        Authenticator auth = services.Auth;
        _ = Task.Run(() =>
        {
            try
            {
                auth.BindDevice(deviceId);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // Сбой привязки не мешает работе.
            }
        });
    }

    private void ShowFailure()
    {
        string? failure = Local.LastError;
        if (failure is null)
        {
            return;
        }

        // The error is cleared before the alert, so a later Changed event does not show it again;
        // it is cleared even after close.
        Local.LastError = null;
        if (!isClosed)
        {
            shell.ShowAlert(failure);
        }
    }

    private void ShowInspector()
    {
        if (isClosed)
        {
            return;
        }

        // Инспектор раскрывается на пришедший запрос, чтобы пользователь его заметил.
        shell.IsInspectorPresented = true;
    }

    private void Sync()
    {
        if (isClosed)
        {
            return;
        }

        // The activity is pushed on every call; the tabs and menu refresh only when the snapshot
        // changed.
        shell.Activity = Work.Activity;
        shell.HasInspector = Work.Activity.HasContent;
        (LocalEnvironmentState state, IReadOnlyList<RuleRow> rules, bool attached) = (Local.State, Local.RuleRows, Local.IsAttached);
        // Reference equality means a new rules list counts as a change even when its contents are
        // the same.
        if (shown is (var localState, var localRules, var localAttached)
            && ReferenceEquals(localState, state) && ReferenceEquals(localRules, rules) && localAttached == attached)
        {
            return;
        }

        shown = (state, rules, attached);
        // Открытые вкладки настроек получают новое состояние.
        if (openTabs is { } tabs && ReferenceEquals(shell.SettingsTabs, tabs))
        {
            tabs.State = settingsState(Work);
        }

        SyncMenuBar();
    }

    private void SyncMenuBar()
    {
        if (isClosed)
        {
            return;
        }

        MenuBarState menu = Work.MenuBar(true);
        // MenuBarChanged fires only when the new state differs by its equality operator.
        if (menu == MenuBar)
        {
            return;
        }

        MenuBar = menu;
        MenuBarChanged?.Invoke();
    }

    /// <summary>
    /// Показывает настройки экрана: в уже открытых вкладках настроек, иначе открывает настройки.
    /// </summary>
    private void ShowScreenSettings()
    {
        if (isClosed)
        {
            return;
        }

        if (openTabs is { } tabs && ReferenceEquals(shell.SettingsTabs, tabs))
        {
            Screen.ShowIn(tabs);
            return;
        }

        // With no open tabs, this falls back to the shell's open-settings command.
        shell.OpenSettingsCommand.Execute(null);
    }

    public SettingsTabsModel OpenSettings(SettingsViewModel general)
    {
        SettingsTabsModel tabs = new(
            settingsState(Work),
            Work.SettingsActions(shell.RequestSignOut, _ => { }),
            Work.UIActions,
            general);
        tabs.FullAccessRequested += shell.FullAccess.Ask;
        Screen.ShowIn(tabs);
        // Stored so that Sync and ShowScreenSettings can reach these tabs.
        openTabs = tabs;
        // Правила перечитываются при каждом открытии настроек.
        Local.RefreshRulesAsync();
        return tabs;
    }

    /// <summary>Мост диалогов среды: выбор папок и их показ в файловом менеджере платформы.</summary>
    private sealed class Platform(LocalWorkHost host, Func<IFolderPicker>? picker, Func<IFolderRevealer>? revealer)
        : IFolderPicker, IFolderRevealer
    {
        /// <summary>
        /// Without a picker factory, or when it returns null, this yields null, just as a cancelled
        /// dialog would.
        /// </summary>
        public Task<string?> PickFolderAsync(string message) => picker?.Invoke()?.PickFolderAsync(message) ?? Task.FromResult<string?>(null);

        /// <summary>
        /// Reveals the storage folder of the last started environment when it is known, otherwise
        /// the requested directory; nothing happens without a revealer.
        /// </summary>
        public void Reveal(string directory) => revealer?.Invoke()?.Reveal(host.storageDirectory ?? directory);
    }
}
