/*
 * Renders the customization screens headless in Avalonia against data loaded from the stub server.
 * It checks that every view becomes visible and that no binding warning or error is logged.
 * BindingLog is installed as the global Logger sink and collects those messages. Settle pumps the
 * UI dispatcher so async loads and layout finish before any assertion, and Show swaps a view into
 * the window and waits. The first test walks every tab, card, sheet and the scenario editor; the
 * second drives a skill's row menu with synthetic mouse clicks.
 */
using System.Text;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using Zenvivia.Core;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Customization;

namespace Zenvivia.Tests.Customization;

/// <summary>The tabs, the scenario editor with its canvas and every sheet opened headless on loaded
/// models, with no binding error logged.</summary>
public sealed class CustomizationViewTests
{
    /// <summary>
    /// Collects only Binding-area messages at Warning level and above. IsEnabled keeps every other
    /// area and level from reaching Log.
    /// </summary>
    private sealed class BindingLog : ILogSink
    {
        public List<string> Errors { get; } = [];

        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Errors.Add(messageTemplate);

        /// <summary>
        /// Property values are appended after the template, so a failing assertion shows which
        /// binding broke.
        /// </summary>
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues) =>
            Errors.Add(messageTemplate + " " + string.Join(", ", propertyValues));
    }

    /// <summary>
    /// Ten rounds of running queued UI jobs with a 20 ms pause let service calls finish and post
    /// their continuations back to the dispatcher. The final RunJobs drains whatever arrived during
    /// the last pause.
    /// </summary>
    private static async Task Settle()
    {
        for (var round = 0; round < 10; round++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Dispatcher.UIThread.RunJobs();
    }

    private static async Task Show(Window window, Control view)
    {
        window.Content = view;
        await Settle();
        // IsEffectivelyVisible is true only when the view and all its ancestors are visible, so
        // this confirms the view was attached and shown.
        Assert.True(view.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task EveryTabEditorTabAndSheetOpensWithoutBindingErrors()
    {
        var log = new BindingLog();
        // Logger.Sink is global, so a binding error from any view below fails the final assertion.
        Logger.Sink = log;
        await using var session = await CustomizationSession.StartAsync();
        var services = session.Services;
        // Seeds one of each kind of object the views list: a skill with a script, a plugin with an
        // MCP server entry, and a Yandex Tracker integration. A scenario with a saved graph is
        // added next.
        var skill = await services.Skills.UploadAsync("razbor.zip", SkillsTests.Zip(("razbor/SKILL.md", "---\nname: razbor\ndescription: Договоры\n---\n# Разбор\n"), ("razbor/scripts/run.py", "print(1)")));
        var plugin = await services.Plugins.UploadAsync("crm.zip", SkillsTests.Zip((".claude-plugin/plugin.json", """{"name":"crm"}"""), (".mcp.json", """{"mcpServers":{"crm":{}}}""")));
        var tracker = (await services.Integrations.CreateAsync(new JsonObject
        {
            ["transport"] = "stdio", ["kind"] = "yandex_tracker", ["display_name"] = "Трекер", ["operation_id"] = Guid.NewGuid().ToString(),
            ["secret"] = new JsonObject { ["oauth_token"] = new string('a', 24), ["org_type"] = "yandex_360", ["org_id"] = "1" },
        })).Integration;
        var scenarioId = (await services.Workflows.CreateAsync("Счета", "Согласование")).Id;
        // The graph is saved against the id of the scenario's current version, read just before.
        await services.Workflows.SaveGraphAsync(scenarioId, WorkflowsTests.Graph(), (await services.Workflows.DetailAsync(scenarioId)).Version!.Id, false);
        // The stub's request handlers share this data, so the direct edits are made under its Gate
        // lock.
        lock (session.Stub.State.Gate)
        {
            // Adds one run started three minutes ago and a heartbeat trigger, so the run and
            // trigger views have rows to show.
            session.Data.Run(scenarioId, session.UserId, "chat", new JsonObject { ["sum"] = "500" }, DateTimeOffset.UtcNow.AddMinutes(-3));
            session.Data.WorkflowTriggers.Add(new JsonObject { ["id"] = "t1", ["agent_id"] = "a1", ["agent_name"] = "Бухгалтер", ["scenario_id"] = scenarioId, ["kind"] = "heartbeat", ["interval_minutes"] = 60 });
        }

        // Grants workflow_graph and enables the user-skills flag, so the scenario graph and skills
        // parts are rendered.
        var access = new FeatureAccess { Features = new Dictionary<string, FeatureDecision> { ["workflow_graph"] = new(true) } };
        var flags = new FeatureFlags { Enabled = new HashSet<string> { "user-skills" } };
        var model = new CustomizationModel(services, access, flags, session.UserId);
        var window = new Window { Width = 1200, Height = 800 };
        window.Show();
        var context = model.Context;

        // The section frame with its sidebar, on each tab.
        var section = new CustomizationSectionView(model);
        // The sidebar is docked left at 260 wide, and the section view fills the rest of the
        // frame.
        var frame = new DockPanel { Children = { new CustomizationSidebarView(model) { Width = 260, [DockPanel.DockProperty] = Dock.Left }, section } };
        await Show(window, frame);
        // Each tab is selected, activated and settled in turn, so its view binds against loaded
        // data rather than an empty state.
        foreach (var tab in Enum.GetValues<CustomizationTab>())
        {
            model.Select(tab);
            await model.ActivateAsync();
            await Settle();
            Assert.Equal(tab, model.ActiveTab);
        }

        // Skills: the tab, the card and each sheet.
        var skills = model.Skills;
        await Show(window, SkillsViews.Tab(skills));
        // Single also asserts that the uploaded skill is the only one listed.
        skills.Open(skills.Skills.Value!.Single());
        await Show(window, SkillsViews.Card(skills));
        // The skill editor: the file tree, a script and the draft.
        model.Select(CustomizationTab.Skills);
        skills.OpenEditor(skill);
        await Show(window, frame);
        await Settle();
        // The uploaded archive holds SKILL.md and scripts/run.py, so the editor's file list has
        // two entries.
        Assert.Equal(2, skills.Editor.Files.Count);
        await skills.Editor.SelectAsync("scripts/run.py");
        await Settle();
        skills.RequestCloseEditor();
        skills.CloseCard();
        // Each start action opens a different sheet. Sheet returns the open sheet, and the
        // null-forgiving operator expects one to be there.
        foreach (Action start in new Action[] { skills.StartUpload, () => skills.StartRename(skill), () => skills.StartShare(skill), () => skills.StartDelete(skill) })
        {
            start();
            await Show(window, SkillsViews.Sheet(skills)!);
        }

        // Integrations: the tab, the detail and the sheets.
        var integrations = model.Integrations;
        await Show(window, IntegrationsViews.Tab(integrations));
        integrations.Open(integrations.Installed.Value!.Single());
        await Show(window, IntegrationsViews.Detail(integrations.Detail, integrations));
        integrations.StartAdd();
        // Each sheet is built from the model that the matching Start call placed in Sheet.
        // Assert.IsType both checks the sheet kind and returns the typed value.
        await Show(window, IntegrationFormSheet.Create(Assert.IsType<IntegrationsSheet.Form>(integrations.Sheet).Model, () => { }));
        integrations.StartRename(tracker);
        await Show(window, IntegrationsViews.RenameSheet(Assert.IsType<IntegrationsSheet.Rename>(integrations.Sheet).Model, () => { }));
        integrations.StartSecretEdit(tracker);
        await Show(window, IntegrationsViews.SecretEditSheet(Assert.IsType<IntegrationsSheet.Secret>(integrations.Sheet).Model, () => { }));
        await Show(window, IntegrationsViews.DeleteSheet(tracker.DisplayName, () => { }, () => { }));

        // The Google and Telegram sign-in parts of the wizard and the detail.
        foreach (var kind in new[] { "google_native", "telegram_native" })
        {
            var made = await services.Integrations.CreateAsync(new JsonObject
            {
                ["transport"] = "http", ["kind"] = kind, ["display_name"] = kind, ["operation_id"] = Guid.NewGuid().ToString(), ["secret"] = new JsonObject { ["access"] = "read" },
            });
            if (kind == "google_native")
            {
                var google = new GoogleConnectionModel(made.Integration.Id, context, () => { });
                await Show(window, IntegrationsViews.GoogleConnection(google));
                await google.LoadAsync();
                await Settle();
            }
            else
            {
                var telegram = new TelegramLoginModel(made.Integration.Id, context);
                await Show(window, IntegrationsViews.TelegramLogin(telegram, isPrimary: true));
                await telegram.LoadAsync();
                await Settle();
            }
        }

        // Plugins: the tab, the card with its bindings, and the sheets.
        var plugins = model.Plugins;
        await Show(window, PluginsViews.Tab(plugins));
        plugins.Open(plugins.Plugins.Value!.Single());
        await Show(window, PluginsViews.Card(plugins));
        var bindings = new PluginBindingsModel(plugin, context);
        await Show(window, PluginsViews.Bindings(bindings));
        plugins.StartUpload();
        await Show(window, PluginsViews.Sheet(plugins));
        await plugins.RequestDeleteAsync(plugin);
        await Show(window, PluginsViews.Sheet(plugins));

        // Workflows: the list, the create sheet, then the editor on each of its tabs.
        var workflows = model.Workflows;
        await Show(window, WorkflowsViews.Tab(workflows));
        workflows.StartCreate();
        await Show(window, WorkflowsViews.Sheet(workflows));
        // Clearing CreateForm closes the create sheet before the scenario is opened.
        workflows.CreateForm = null;
        workflows.Open(scenarioId);
        var scenario = workflows.Scenario;
        await scenario.LoadAsync();
        // Each scenario tab loads its own data before the editor is shown on it.
        foreach (var tab in Enum.GetValues<ScenarioTab>())
        {
            scenario.SelectTab(tab);
            await scenario.LoadTabAsync();
            await Show(window, ScenarioViews.Scenario(scenario, context, () => { }));
        }
        scenario.SelectTab(ScenarioTab.Schema);
        scenario.SelectNode("check");
        await Show(window, ScenarioViews.Scenario(scenario, context, () => { }));
        // The board hands its size on, so the scheme gets its opening view.
        Assert.NotEqual(CanvasViewport.Initial, scenario.Canvas.Viewport);
        scenario.Canvas.ShowsProblems = true;
        scenario.OpenLibrary();
        await Show(window, NodeLibraryViews.LibrarySheet(scenario));
        await Show(window, ScenarioViews.PublishSheet(scenario));
        await scenario.Runs.ReloadAsync();
        // The one run seeded under the lock is opened and its details loaded.
        scenario.Runs.Open(scenario.Runs.List.Single());
        await scenario.Runs.Opened!.LoadAsync();
        await Show(window, ScenarioTabsViews.Runs(scenario.Runs));
        scenario.Access.StartAdd(false);
        await Show(window, ScenarioTabsViews.AccessAddSheet(scenario.Access.AddForm!, () => { }));
        scenario.Access.AddForm = null;
        scenario.CloseLibrary();

        // The editor with each of its sheets over it.
        var editor = ScenarioViews.Scenario(scenario, context, () => { });
        await Show(window, editor);
        scenario.SelectTab(ScenarioTab.Runs);
        await Settle();
        scenario.SelectTab(ScenarioTab.Access);
        scenario.Access.Revoking = new AccessRevokeTarget(AccessSubjectKind.Agent, "a1", "Бухгалтер");
        await Settle();
        scenario.Access.Revoking = null;
        scenario.SelectTab(ScenarioTab.Schema);
        // Starts a template draft from the graph node with id big, lets it render, then cancels
        // it.
        scenario.Library.StartTemplate(scenario.Graph!.Node("big")!);
        await Settle();
        scenario.Library.CancelDraft();
        // Help and the unpublish confirmation are each switched on, rendered and switched back
        // off.
        foreach (Action<bool> flag in new Action<bool>[] { on => scenario.IsShowingHelp = on, on => scenario.IsConfirmingUnpublish = on })
        {
            flag(true);
            await Settle();
            flag(false);
        }
        // Asks to restore the oldest listed version and then cancels, so only the confirmation is
        // rendered.
        scenario.RequestRestore(scenario.Detail.Value!.Versions[^1].Id);
        await Settle();
        scenario.CancelRestore();
        // After a node is added, RequestLeave must open the leave confirmation instead of leaving
        // at once. Stay then dismisses it.
        scenario.AddNode(WorkflowLibraryNode.Branch());
        scenario.RequestLeave(() => { });
        await Settle();
        Assert.True(scenario.IsConfirmingLeave);
        scenario.Stay();

        window.Close();
        // Checked only once every view has been shown, so a binding error anywhere fails this one
        // assertion.
        Assert.Empty(log.Errors);
    }

    [AvaloniaFact]
    public async Task ASkillIsRenamedAndDeletedFromItsRowMenu()
    {
        await using var session = await CustomizationSession.StartAsync();
        await session.Services.Skills.UploadAsync("SKILL.md", Encoding.UTF8.GetBytes("---\nname: razbor\ndescription: Договоры\n---\n"));
        // Access is passed as null here; only the skills flag is needed.
        var model = new CustomizationModel(session.Services, null, new FeatureFlags { Enabled = new HashSet<string> { "user-skills" } }, session.UserId);
        var skills = model.Skills;
        model.Select(CustomizationTab.Skills);
        await model.ActivateAsync();
        var window = new Window { Width = 1000, Height = 700 };
        window.Show();
        await Show(window, SkillsViews.Tab(skills));
        // Converts the control's centre to window coordinates and sends a left press and release
        // there. The click therefore goes through hit-testing like a real one.
        async Task Click(Control control)
        {
            var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
            window.MouseDown(point, Avalonia.Input.MouseButton.Left);
            window.MouseUp(point, Avalonia.Input.MouseButton.Left);
            await Settle();
        }
        async Task Choose(string title)
        {
            // Opens the only row menu, then clicks the item whose header equals the title. Single
            // fails if the menu or the item is missing or doubled.
            await Click(window.GetVisualDescendants().OfType<RowMenu>().Single());
            await Click(window.GetVisualDescendants().OfType<MenuItem>().Single(item => Equals(item.Header, title)));
        }

        await Choose("Переименовать");
        var rename = Assert.IsType<SkillsSheet.Rename>(skills.Sheet).Model;
        rename.Title = "Договоры";
        await rename.SubmitAsync();
        // The new title must be visible through a fresh list call to the server, not just in the
        // model.
        Assert.Equal("Договоры", Assert.Single(await session.Services.Skills.ListAsync()).Title);
        await Settle();
        await Choose("Удалить");
        // The delete sheet's model is confirmed directly, and the list must then come back empty.
        await Assert.IsType<SkillsSheet.Delete>(skills.Sheet).Model.ConfirmAsync();
        Assert.Empty(await session.Services.Skills.ListAsync());
        window.Close();
    }
}
