using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Xunit;
using Zenvivia.Tests.Knowledge;
using Zenvivia.UI.Activity;
using Zenvivia.UI.App;
using Zenvivia.UI.Local;
using Zenvivia.UI.Settings;
using Zenvivia.UI.Settings.Tabs;
using Zenvivia.UI.Shell;

namespace Zenvivia.Tests.Local;

/// <summary>The settings tabs, composer strip, permission cards and file changes opened headless on live local work.</summary>
public sealed class LocalViewsTests
{
    private sealed class Picker(string path) : IFolderPicker, IFolderRevealer
    {
        public Task<string?> PickFolderAsync(string message) => Task.FromResult<string?>(path);
        public void Reveal(string directory) { }
    }

    [AvaloniaFact]
    public async Task TheViewsShowWithoutBindingErrorsAndTheSettingsCommandsReachLocalWork()
    {
        using var log = new BindingLog();
        await using var session = await LocalSession.StartAsync();
        var picker = new Picker(session.Folder);
        var model = new LocalWorkModel(picker, picker, action => action());
        var coordinator = new LocalWorkCoordinator(model, () => new OpenChat { ChatId = "chat-1", IsStarted = true });
        await coordinator.StartAsync(new LocalEnvironmentAdapter(session.Engine, action => action()), Path.Combine(session.Root, "ui"));
        var account = new AccountSummary("Анна Петрова");
        SettingsState State() => coordinator.Settings(account, session.Stub.Address, false, null);
        var tabs = new SettingsTabsModel(State(), coordinator.SettingsActions(() => { }, _ => { }), coordinator.UIActions,
            new SettingsViewModel(AppearanceChoice.System, account, session.Stub.Address, "", _ => { }, () => { }, () => { }));
        var content = new ContentControl();
        var window = new Window { Width = 1280, Height = 800, Content = new StackPanel { Children = { new SettingsTabsView { DataContext = tabs }, content } } };
        window.Show();
        void Show(Control view, object model)
        {
            view.DataContext = model;
            content.Content = view;
            Dispatcher.UIThread.RunJobs();
        }

        tabs.AddFolder();
        await LocalSession.Until(() => model.FolderRows.Count == 1);
        var folder = model.FolderRows[0].Id;
        Show(new FolderStrip(), coordinator.Composer);
        Show(new ModeMenu(), coordinator.Composer);

        // Allow once, deny and always-in-folder, answered on the card's prompt as the inspector shows it.
        async Task<string?> Ask(string file, PermissionDecision decision)
        {
            var write = Zenvivia.StubServer.DeviceEndpoints.TryRunAsync(session.Stub.State, session.DeviceId, $"write_file {file}\nhello", folder, "chat-1", file);
            await LocalSession.Until(() => coordinator.Activity.Request is not null);
            var activity = coordinator.Activity;
            var prompt = new PermissionPrompt(activity.Request!, d => activity.Actions.Decide(activity.Request!, d));
            Show(new PermissionRequestCard(), prompt);
            prompt.Decide(decision);
            return await write;
        }
        Assert.Contains("\"bytes\": 5", await Ask("a.txt", PermissionDecision.AllowOnce));
        Assert.DoesNotContain("\"bytes\"", await Ask("b.txt", PermissionDecision.Deny));
        Assert.False(File.Exists(Path.Combine(session.Folder, "b.txt")));
        await Ask("c.txt", PermissionDecision.AllowAlwaysInFolder);

        var changes = await model.ChangesAsync(folder, "a.txt");
        Show(new FileChangeView(), Assert.Single(changes!.Changes));
        coordinator.SystemPermission = () => new SystemPermissionNotice("screen", "Запись экрана", "Чтобы видеть окна", "Параметры", "Открыть");
        Show(new SystemPermissionCard(), new SystemPermissionPrompt(coordinator.Activity.SystemPermission!, coordinator.Actions.RequestPermission, coordinator.Actions.DismissPermissionNotice));

        await model.RefreshRulesAsync();
        tabs.State = State();
        foreach (var tab in Enum.GetValues<SettingsTab>())
        {
            tabs.Tab = tab;
            Dispatcher.UIThread.RunJobs();
        }
        Assert.Single(tabs.Rules).Remove();
        await LocalSession.Until(() => model.RuleRows.Count == 0);

        tabs.Folders.Single(row => row.Folder.Id == folder).ChooseMode(PermissionMode.AutoEdit);
        await LocalSession.Until(() => model.Mode(folder) == PermissionMode.AutoEdit);
        var commands = model.AllowsChatCommands;
        tabs.SetChatCommands(!commands);
        await LocalSession.Until(() => model.AllowsChatCommands != commands);
        tabs.State = State();
        Dispatcher.UIThread.RunJobs();

        await coordinator.StopAsync();
        Assert.True(log.Messages.Count == 0, string.Join("\n", log.Messages.Distinct()));
    }
}
