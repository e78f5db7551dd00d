using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Microsoft.Win32;
using Zenvivia.Core;
using Zenvivia.UI.App;
using Zenvivia.UI.Design;
using Zenvivia.UI.Local;
using Zenvivia.UI.MenuBar;
using Zenvivia.UI.QuickInput;
using Zenvivia.UI.Screen;
using Zenvivia.UI.Shell;

namespace Zenvivia.App;

/// <summary>
/// Builds the program once Avalonia is up: settings, window, screen control, local work and the
/// app model over the live services, then the tray panel and the quick input window; all are
/// released at exit.
/// </summary>
internal sealed class App(ServerAddress? launchServer, SingleInstance? instance) : Application
{
    private AppModel? model;

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // The UI kit's theme: every Nk.* resource for Light, Dark and Glass, and the style classes.
        Styles.Add(new Theme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return;
        var settings = new AppSettings(AppSettings.DefaultPath(), launchServer);
        var window = new AppWindow();
        var screen = ScreenLive.Dependencies(() => window, () => window.ActualThemeVariant);
        var local = LocalWorkSetup.Standard(settings, action => Dispatcher.UIThread.Post(action));
        model = new AppModel(settings, server => AppServices.Live(server, settings, local), post: null, screen)
        {
            FolderPicker = new StorageFolderPicker(() => window),
            FolderRevealer = new LauncherFolderRevealer(() => window),
            LaunchAtLogin = Platform.LaunchAtLogin.ForThisSystem(),
        };
        if (OperatingSystem.IsWindows()) model.VoiceAudio = Platform.WindowsVoiceAudio.Create(action => Dispatcher.UIThread.Post(action));
        if (OperatingSystem.IsWindows()) FollowSessionLock(model);

        var quickInput = new QuickInputWindow(new QuickInputViewModel(), [], "", "");
        quickInput.Model.Submitted += request =>
        {
            quickInput.Hide();
            if (model.CanAsk) model.Ask(request);
        };
        var open = () => { window.Show(); window.Activate(); };
        var panel = new MenuBarPanelModel(new MenuBarActions
        {
            Decide = model.Decide,
            StopAll = model.StopEverything,
            OpenWindow = open,
            QuickInput = () => quickInput.Toggle(),
            Quit = () => desktop.Shutdown(),
        });
        var menuBar = new MenuBarWindow(panel);
        var tray = new TrayIcon { Icon = new WindowIcon(MenuBarIcon.Render(32, false)), ToolTipText = model.MenuBar.IconTitle };
        tray.Clicked += (_, _) => menuBar.Toggle();
        model.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName != nameof(AppModel.MenuBar)) return;
            panel.State = model.MenuBar;
            tray.Icon = new WindowIcon(MenuBarIcon.Render(32, model.MenuBar.IsBusy));
            tray.ToolTipText = model.MenuBar.IconTitle;
        };
        TrayIcon.SetIcons(this, [tray]);

        // Another launch hands its arguments over off the UI thread; the window comes to the front.
        if (instance is not null) instance.Activated += _ => Dispatcher.UIThread.Post(open);
        desktop.Exit += (_, _) => model.Dispose();
        desktop.MainWindow = window;
        window.Show(model);
        window.Show();
        model.Start();
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Screen control learns of the session's lock and unlock; elsewhere than Windows nothing tells it.</summary>
    [SupportedOSPlatform("windows")]
    private static void FollowSessionLock(AppModel model) => SystemEvents.SessionSwitch += (_, change) =>
    {
        if (change.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.SessionUnlock)
            Dispatcher.UIThread.Post(() => model.SetScreenLocked(change.Reason == SessionSwitchReason.SessionLock));
    };
}
