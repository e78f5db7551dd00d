/*
 * Builds the preview screens for the agents area of a screen gallery, each one a ready-seeded
 * model wrapped in a view. Root creates an AgentsModel over a demo backend with a fixed clock and
 * no-op callbacks, then seeds the catalog. Home, HomeAsUser and Settings build on Root: they seed
 * one child model and hand it to Present. Form and FormScreen add a trigger form on top of the
 * Triggers tab. Most entries in All pass the model to Section; sheets and dialogs go through Part,
 * which renders a single SheetScaffold without its usual size limits.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.Core.Agents;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Agents;

/// <summary>
/// Renders whatever control the supplied factory makes for the current Live, ignoring the model
/// argument, so any sheet builder can be shown as a standalone screen.
/// </summary>
sealed class AgentsPart(Func<Live, Control> build) : AgentsLiveView
{
    private protected override Control Build(AgentsModel model, Live live) => build(live);
}

static class AgentsScreens
{
    /// <summary>
    /// Shared frame size for the trigger-form screens that show the form as a window rather than as
    /// a tall full-length capture.
    /// </summary>
    static readonly Size Sheet = new(640, 720);

    public static AgentsSectionView Section(AgentsModel model) => new() { DataContext = model };

    /// <summary>
    /// Width and Height set to NaN mean auto size in Avalonia. Resetting MinWidth and both maxima
    /// lets the sheet follow the gallery frame instead of its own dialog dimensions.
    /// </summary>
    static AgentsPart Part(AgentsModel model, Func<Live, SheetScaffold> build) =>
        new(live =>
        {
            var sheet = build(live);
            sheet.Width = double.NaN;
            sheet.Height = double.NaN;
            sheet.MinWidth = 0;
            sheet.MaxWidth = double.PositiveInfinity;
            sheet.MaxHeight = double.PositiveInfinity;
            return sheet;
        }) { DataContext = model };

    /// <summary>
    /// Passing groups replaces the default demo catalog, which lets the empty and error screens
    /// control each scope's loading state.
    /// </summary>
    public static AgentsModel Root(Dictionary<AgentCatalogScope, Loadable<IReadOnlyList<AgentSummary>>>? groups = null)
    {
        // A single demo instance serves both backend roles of AgentsServices. Only agent a1 has
        // runs.
        var backend = new DemoAgentsBackend(new Dictionary<string, IReadOnlyList<AgentRun>> { ["a1"] = AgentsDemo.Runs });
        // The delay delegate ignores its first argument and waits with an infinite timeout, so it
        // only ends when its token is cancelled. The clock always returns AgentsDemo.Now, which
        // keeps relative times stable between captures.
        var model = new AgentsModel(new AgentsServices(backend, backend, "https://zenvivia.example"), (_, cancellation) => Task.Delay(-1, cancellation), () => AgentsDemo.Now)
        {
            Desktop = NoDesktop.Instance,
            OnOpenWorkflow = _ => { },
            OnAddIntegration = () => { },
        };
        model.Seed(AgentsDemo.Capabilities, AgentsDemo.User, null, AgentsDemo.Models, groups ?? AgentsDemo.Groups());
        return model;
    }

    public static AgentsModel Home()
    {
        var model = Root();
        // Agent a1 is paired with the lawyer detail and the demo runs, matching the only run list
        // the backend holds.
        var home = new AgentHomeModel(model.Context, "a1");
        home.Seed(HomeState.Loaded, AgentsDemo.LawyerDetail, AgentsDemo.Chats, AgentsDemo.Runs);
        model.Present(home);
        return model;
    }

    public static AgentsModel HomeAsUser()
    {
        var model = Root();
        // Shows agent a4 with the support detail, one bot connection built from its first bot, and
        // a Telegram pairing link. The link expires at AgentsDemo.Now plus 545 seconds, which is 9
        // minutes 5 seconds on the fixed clock.
        var home = new AgentHomeModel(model.Context, "a4");
        home.Seed(HomeState.Loaded, AgentsDemo.SupportDetail, [], null, [new BotConnection(AgentsDemo.SupportDetail.Bots[0])],
            new Dictionary<BotChannel, IssuedLink>
            {
                [BotChannel.Telegram] = new("https://t.me/support_demo_bot?start=pair", AgentsDemo.Now.AddSeconds(545), 0),
            });
        model.Present(home);
        return model;
    }

    /// <summary>
    /// Opens the settings editor for a1 on the given section and tab. It seeds every sub-model
    /// (workflows, access, triggers, runs) so that any section or tab renders with data.
    /// </summary>
    public static AgentsModel Settings(SettingsSection section, SettingsTab tab = SettingsTab.Settings)
    {
        var model = Root();
        var editor = new AgentSettingsModel(model.Context, "a1", tab);
        editor.Seed(AgentsDemo.LawyerDetail, section, AgentsDemo.Projects, AgentsDemo.Toolsets, AgentsDemo.Skills,
            AgentsDemo.Plugins, AgentsDemo.AccountPlugins, AgentsDemo.Integrations, AgentsDemo.AccountIntegrations);
        // Only workflow w1 gets a version list: version 3 marked active and version 2 with an
        // empty status.
        editor.Workflows.Seed(AgentsDemo.Bindings, AgentsDemo.WorkflowOptions, new Dictionary<string, IReadOnlyList<WorkflowVersion>> { ["w1"] = [new("wv3", 3, "active"), new("wv2", 2, "")] });
        editor.Access.Seed(AgentsDemo.Access, AgentsDemo.Candidates, AgentsDemo.Versions);
        editor.Triggers.Seed(AgentsDemo.Triggers);
        // Selects run r3 and supplies its detail as a copy of the third demo run with Credits
        // overridden to 12.4.
        editor.Runs.Seed(AgentsDemo.Runs, "r3", new Dictionary<string, AgentRun> { ["r3"] = AgentsDemo.Runs[2] with { Credits = 12.4 } });
        model.Present(editor);
        return model;
    }

    /// <summary>
    /// Always starts from the Triggers tab of the main settings section, because the form is built
    /// against model.Settings.Triggers.
    /// </summary>
    static Control FormScreen(AgentTrigger? trigger, AgentChannel channel = AgentChannel.Api, IReadOnlyList<BotConnection>? bots = null)
    {
        var model = Settings(SettingsSection.Main, SettingsTab.Triggers);
        var form = Form(trigger, model, channel, bots);
        return Part(model, live => TriggerFormView.Build(form, live));
    }

    public static TriggerFormModel Form(AgentTrigger? trigger, AgentsModel model, AgentChannel channel = AgentChannel.Api, IReadOnlyList<BotConnection>? bots = null)
    {
        var form = new TriggerFormModel(model.Settings.Triggers, trigger);
        // The channel is set only for a new trigger. An existing trigger keeps the values it
        // carries.
        if (trigger is null) form.SetChannel(channel);
        // Run fields are provided only when the form values describe a workflow trigger. A null
        // list is passed otherwise.
        form.Seed(bots ?? [], form.Values.IsWorkflow ? AgentsDemo.RunFields : null, AgentsDemo.Chats);
        form.Api.Seed(AgentsDemo.Keys);
        return form;
    }

    /// <summary>
    /// Built once when the class is initialized, but each entry holds a factory, so every render
    /// creates a fresh model. Entries without a Size use the gallery's default frame.
    /// </summary>
    public static IReadOnlyList<GalleryScreen> All { get; } =
    [
        new GalleryScreen("agents-catalog", () => Section(Root())),
        new GalleryScreen("agents-catalog-empty", () => Section(Root(new()
        {
            [AgentCatalogScope.Mine] = Loadable<IReadOnlyList<AgentSummary>>.Loaded([]),
            [AgentCatalogScope.System] = Loadable<IReadOnlyList<AgentSummary>>.Loaded([]),
            [AgentCatalogScope.Shared] = Loadable<IReadOnlyList<AgentSummary>>.Loaded([]),
        }))),
        new GalleryScreen("agents-catalog-error", () => Section(Root(new()
        {
            [AgentCatalogScope.Mine] = Loadable<IReadOnlyList<AgentSummary>>.Failed("Не удалось загрузить эту группу агентов"),
            [AgentCatalogScope.System] = Loadable<IReadOnlyList<AgentSummary>>.Failed("Не удалось загрузить эту группу агентов"),
            [AgentCatalogScope.Shared] = Loadable<IReadOnlyList<AgentSummary>>.Failed("Не удалось загрузить эту группу агентов"),
        }))),
        new GalleryScreen("agents-catalog-not-found", () =>
        {
            // Narrows the demo catalog with a search query and the Scheduled filter before the
            // view is built.
            var model = Root();
            model.Query = "бухгалтер";
            model.Filter = CatalogFilter.Scheduled;
            return Section(model);
        }),
        new GalleryScreen("agents-catalog-group-error", () =>
        {
            // Only the System scope is replaced with a failure, so the other groups keep their
            // demo data beside the error.
            var groups = AgentsDemo.Groups();
            groups[AgentCatalogScope.System] = Loadable<IReadOnlyList<AgentSummary>>.Failed("Не удалось загрузить эту группу агентов");
            return Section(Root(groups));
        }),
        new GalleryScreen("agents-create", new Size(520, 520), () =>
        {
            var model = Root();
            var creation = new CreateAgentModel(model.Context);
            creation.Seed("ИИ Юрист", "ai-lawyer", "Проверяет договоры и готовит сводки по юридическим вопросам.", SlugCheckState.Available);
            return Part(model, live => CatalogView.CreateSheet(creation, live, () => { }));
        }),
        new GalleryScreen("agents-home", () => Section(Home())),
        new GalleryScreen("agents-home-user", () => Section(HomeAsUser())),
        new GalleryScreen("agents-home-missing", () =>
        {
            // Points the home screen at an agent id the demo data does not use and seeds it with
            // only the Missing state.
            var model = Root();
            var home = new AgentHomeModel(model.Context, "gone");
            home.Seed(HomeState.Missing);
            model.Present(home);
            return Section(model);
        }),
        new GalleryScreen("agents-settings-main", new Size(1000, 1500), () => Section(Settings(SettingsSection.Main))),
        new GalleryScreen("agents-settings-refusals", () =>
        {
            var model = Settings(SettingsSection.Main);
            model.Settings.SeedErrors(new Dictionary<AgentField, string> { [AgentField.Name] = "Агент с таким именем у вас уже есть." },
                SlugCheckState.Unavailable("Это кодовое имя уже занято.", "ai-lawyer-2"));
            return Section(model);
        }),
        new GalleryScreen("agents-settings-skills", () => Section(Settings(SettingsSection.Skills))),
        new GalleryScreen("agents-settings-plugins", () => Section(Settings(SettingsSection.Plugins))),
        new GalleryScreen("agents-settings-integrations", () => Section(Settings(SettingsSection.Integrations))),
        new GalleryScreen("agents-settings-tools", () => Section(Settings(SettingsSection.Tools))),
        new GalleryScreen("agents-settings-workflows", new Size(1000, 1250), () => Section(Settings(SettingsSection.Workflows))),
        new GalleryScreen("agents-settings-access", new Size(1000, 1300), () => Section(Settings(SettingsSection.Access))),
        new GalleryScreen("agents-settings-error", () =>
        {
            var model = Root();
            // The editor is seeded with a failure message instead of agent data, so the sections
            // render their error state.
            var editor = new AgentSettingsModel(model.Context, "a1", SettingsTab.Settings);
            editor.SeedFailure("Агент недоступен");
            model.Present(editor);
            return Section(model);
        }),
        new GalleryScreen("agents-triggers", new Size(1000, 1000), () => Section(Settings(SettingsSection.Main, SettingsTab.Triggers))),
        new GalleryScreen("agents-runs", () => Section(Settings(SettingsSection.Main, SettingsTab.Runs))),
        new GalleryScreen("agents-trigger-cron", new Size(640, 1500), () => FormScreen(AgentsDemo.Triggers[2])),
        new GalleryScreen("agents-trigger-cron-window", Sheet, () => FormScreen(AgentsDemo.Triggers[2])),
        new GalleryScreen("agents-trigger-workflow", new Size(640, 1700), () => FormScreen(AgentsDemo.Triggers[3], bots: [AgentsDemo.BotConnection])),
        new GalleryScreen("agents-trigger-bot", new Size(640, 1150), () => FormScreen(AgentsDemo.Triggers[1], bots: [AgentsDemo.BotConnection])),
        new GalleryScreen("agents-trigger-bot-connect", Sheet, () => FormScreen(null, AgentChannel.Telegram)),
        new GalleryScreen("agents-trigger-api", new Size(640, 1050), () => FormScreen(new("t5", AgentChannel.Api, TriggerKind.Message))),
        new GalleryScreen("agents-api-secret", new Size(600, 430), () =>
        {
            // Reuses the API trigger form so the secret sheet can be bound to form.Api, with the
            // first demo key as the created key.
            var model = Settings(SettingsSection.Main, SettingsTab.Triggers);
            var form = Form(new AgentTrigger("t5", AgentChannel.Api, TriggerKind.Message), model);
            var created = new AgentApiKeySecret(AgentsDemo.Keys[0], "nk_agent_4f2a9c1e7b3d5a8f0c2e4b6d8a1c3e5f");
            return Part(model, live => ChannelsView.SecretSheet(form.Api, created, live, () => { }));
        }),
        new GalleryScreen("agents-publish", new Size(520, 350), () =>
        {
            var model = Settings(SettingsSection.Access);
            return Part(model, live => SettingsView.PublishSheet(model.Settings, live));
        }),
        new GalleryScreen("agents-unsaved", new Size(460, 230), () =>
        {
            var model = Settings(SettingsSection.Main);
            return Part(model, live => SettingsView.UnsavedSheet(model.Settings, DraftQuestion.Leave, live));
        }),
        new GalleryScreen("agents-confirm-delete", new Size(460, 220), () =>
            Part(Root(), live => Ui.ConfirmSheet(live, "Удаление агента", "Удалить агента «ИИ Юрист»? Бот будет отключён, прогоны удалены, треды уйдут в архив чатов.",
                "Удалить", () => false, () => { }, () => { }, cancelTitle: "Отмена"))),
    ];
}
