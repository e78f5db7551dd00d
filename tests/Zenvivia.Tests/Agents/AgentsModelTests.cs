/*
 * Drives AgentsModel, the UI model of the agents section, over AgentsServices on a stub session,
 * and checks the outcome both on the model and by reading back through AgentsApi. A FakeDesktop
 * records clipboard and link calls and answers the file picker with whatever file a test sets. The
 * model's delay function finishes waits under one second at once and holds longer ones until they
 * are cancelled, so debounced slug checks run without pausing while timed toasts and polls never
 * fire. The model loads in the background, so tests wait for a state with Until, and some prepare
 * data by editing the server's state directly under its Gate lock.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zenvivia.Core.Agents;
using Zenvivia.UI.Agents;
using Zenvivia.UI.Chat;

namespace Zenvivia.Tests.Agents;

/// <summary>The agents jobs that live in the UI models, through <see cref="AgentsModel"/> over the real services and the stand-in.</summary>
public sealed class AgentsModelTests : IAsyncLifetime
{
    private ApiSession session = null!;
    private AgentsApi api = null!;
    private AgentsModel model = null!;
    private readonly FakeDesktop desktop = new();
    private static CancellationToken Cancel => TestContext.Current.CancellationToken;

    /// <summary>The clipboard, browser and file picker the section talks to, recorded.</summary>
    private sealed class FakeDesktop : IAgentsDesktop
    {
        /// <summary>
        /// Copied texts and opened links share one list, links prefixed with "open ", so a test can
        /// check both and their order.
        /// </summary>
        public List<string> Copied { get; } = [];
        /// <summary>
        /// Returned by every PickFileAsync call; it stays null until a test sets it.
        /// </summary>
        public PickedFile? Next { get; set; }
        public Task CopyAsync(string text) { Copied.Add(text); return Task.CompletedTask; }
        public void OpenLink(string url) => Copied.Add("open " + url);
        public Task<PickedFile?> PickFileAsync() => Task.FromResult(Next);
    }

    public async ValueTask InitializeAsync()
    {
        session = await ApiSession.StartAsync();
        api = new AgentsApi(session.Api);
        // Slug checks (400 ms) pass at once; toasts, polls and link watches wait until cancelled.
        model = new AgentsModel(AgentsServices.Over(session.Api),
            (delay, cancellation) => delay < TimeSpan.FromSeconds(1) ? Task.CompletedTask : Task.Delay(-1, cancellation))
        { Desktop = desktop };
    }

    public async ValueTask DisposeAsync()
    {
        model.Dispose();
        await session.DisposeAsync();
    }

    /// <summary>
    /// Checks the condition before each 25 ms wait and fails after 200 tries, about five seconds; a
    /// condition that already holds returns at once.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var tries = 0; !done(); tries++)
        {
            Assert.True(tries < 200, "the model did not get there");
            await Task.Delay(25, Cancel);
        }
    }

    /// <summary>
    /// Creates an agent through the API with an empty slug and returns only its id, leaving the
    /// model's lists to catch up on activation.
    /// </summary>
    private async Task<string> CreatedAsync(string name = "Юрист") =>
        (await api.CreateAsync(AgentFormRules.CreateForm(name, "", "", "auto", false), Cancel)).Id;

    /// <summary>
    /// Opens the agent's settings through the model the way a user would, then waits until the
    /// draft has been filled from the loaded agent.
    /// </summary>
    private async Task<AgentSettingsModel> SettingsAsync(string id)
    {
        await model.ActivateAsync();
        model.ShowAgentSettings(id);
        var settings = model.Settings!;
        // The draft is filled just after the state reads Loaded; an edit before that would be overwritten.
        await Until(() => settings.State.Value is { } loaded && settings.Values == new AgentFormValues(loaded.Agent));
        return settings;
    }

    [Fact]
    public async Task ActivationReadsTheContextAndTheCatalogWithTheAttentionBadge()
    {
        var id = await CreatedAsync();
        lock (session.Stub.State.Gate)
            session.Stub.State.Agents.Agents[id].Runs.Add(new JsonObject { ["id"] = "r1", ["status"] = "failed" });
        await model.ActivateAsync();
        Assert.True(model.Capabilities.Proactive);
        Assert.Equal("user-1", model.User.Id);
        Assert.Equal(["auto", "stand-in-chat"], model.Models.Select(option => option.Id));
        // Three agents are listed: the one created here plus the two seeded ones owned by user-2
        // and by the platform.
        Assert.Equal(3, model.AllAgents.Count);
        Assert.Equal(1, model.AttentionCount);
        // With the Attention filter only the Mine group is shown, because the agent with the
        // failed run is the session user's own.
        model.Filter = CatalogFilter.Attention;
        Assert.Equal([AgentCatalogScope.Mine], model.ShownScopes);
        model.ResetFilters();
        // After resetting the filter, this query matches only the platform agent, so only the
        // System group is shown.
        model.Query = "перевод";
        Assert.Equal([AgentCatalogScope.System], model.ShownScopes);
    }

    [Fact]
    public async Task CreatingSuggestsTheSlugAndOpensTheNewAgentsSettings()
    {
        await model.ActivateAsync();
        model.StartCreating();
        var creation = model.Creation!;
        creation.SetName("Юрист по договорам");
        // The slug suggestion comes from a debounced check whose short delay completes at once
        // here, but it still arrives asynchronously, hence the wait.
        await Until(() => creation.Suggestion == "yurist-po-dogovoram");
        await creation.SubmitAsync();
        // A successful submit closes the creation form and routes to the new agent's settings.
        Assert.Null(model.Creation);
        Assert.Equal(RouteKind.Settings, model.Route.Kind);
        Assert.Contains(model.Group(AgentCatalogScope.Mine).Value!, item => item.Agent.Slug == "yurist-po-dogovoram");
    }

    [Fact]
    public async Task HomeShowsTheAgentWithItsChatsAndAnUnknownAgentIsMissing()
    {
        var id = await CreatedAsync();
        // A new agent's first trigger is run so that the agent has exactly one chat before the
        // home opens.
        var trigger = (await api.TriggersAsync(id, Cancel))[0];
        await api.RunTriggerAsync(id, trigger.Id, Cancel);
        model.ShowAgent(id);
        var home = model.Home!;
        await Until(() => home.State == HomeState.Loaded && home.Chats.Kind == LoadKind.Loaded);
        Assert.Equal("Юрист", home.Detail!.Agent.Name);
        Assert.Single(home.Chats.Value!);
        // Back from a chat just made with the agent, the open home lists it.
        await new Zenvivia.Core.Chat.AgentsService(session.Api).CreateChatAsync(id, "Новый чат", Cancel);
        await model.ActivateAsync();
        Assert.Equal(2, home.Chats.Value!.Count);
        // An id the server does not know leaves the home in the Missing state instead of Loaded.
        model.ShowAgent("missing");
        await Until(() => model.Home!.State == HomeState.Missing);
    }

    [Fact]
    public async Task AUserPairsWithTheBotOfAnAgentTheyUseAndCopiesTheLink()
    {
        // The seeded agent owned by user-2 can be used by the session user but not edited, so
        // CanEdit is false.
        var shared = session.Stub.State.Agents.Agents.Values.Single(entry => entry.Owner == "user-2").Agent["id"]!.ToString();
        await api.ConnectBotAsync(shared, BotChannel.Telegram, "1:abc", Cancel);
        await model.ActivateAsync();
        model.ShowAgent(shared);
        var home = model.Home!;
        await Until(() => home.State == HomeState.Loaded);
        Assert.False(home.CanEdit);
        // The pairing link must be requested before ActiveLink returns it.
        await home.RequestLinkAsync(BotChannel.Telegram);
        var link = home.ActiveLink(BotChannel.Telegram)!;
        await home.CopyAsync(link);
        // Only the link's URL reaches the clipboard, and the model raises a notice confirming the
        // copy.
        Assert.Equal([link.Url], desktop.Copied);
        Assert.Equal("Ссылка скопирована", model.Notice!.Text);
    }

    [Fact]
    public async Task CopyingAnAgentOpensTheCopysSettingsWithANotice()
    {
        // The seeded platform agent can be copied; the copy is named after it with a suffix and
        // becomes the user's own agent.
        var system = session.Stub.State.Agents.Agents.Values.Single(entry => entry.Owner == "platform").Agent["id"]!.ToString();
        await model.ActivateAsync();
        model.ShowAgent(system);
        await Until(() => model.Home!.State == HomeState.Loaded);
        Assert.True(model.Home!.CanCopy);
        await model.Home.CopyAgentAsync();
        // The copy opens in the background, so the test waits for the Settings route before
        // reading the notice.
        await Until(() => model.Route.Kind == RouteKind.Settings);
        Assert.Equal("Создана копия: «Переводчик (копия)»", model.Notice!.Text);
        Assert.Contains(model.Group(AgentCatalogScope.Mine).Value!, item => item.Agent.Name == "Переводчик (копия)");
    }

    [Fact]
    public async Task LeavingUnsavedSettingsAsksAndSavingThenLeavesWithTheChangeStored()
    {
        var id = await CreatedAsync();
        var settings = await SettingsAsync(id);
        settings.Values = settings.Values with { Name = "Новое имя", Starters = ["Привет"] };
        // With unsaved edits, Back stays on the page and opens the Unsaved sheet with the Leave
        // question.
        settings.Back();
        Assert.Equal(new SettingsSheet(SettingsSheetKind.Unsaved, DraftQuestion.Leave), settings.Sheet);
        // Saving from that sheet stores the draft and then finishes the pending move to the
        // agent's home.
        await settings.SaveAndLeaveAsync();
        Assert.Equal(RouteKind.Home, model.Route.Kind);
        var saved = (await api.AgentAsync(id, Cancel)).Agent;
        Assert.Equal(("Новое имя", "Привет"), (saved.Name, saved.Starters.Single()));
    }

    [Fact]
    public async Task DisablingAndDeletingAnAgentReachTheServer()
    {
        var id = await CreatedAsync();
        var settings = await SettingsAsync(id);
        await settings.SetEnabledAsync(false);
        Assert.False(settings.Agent!.Enabled);
        // Deleting routes back to the catalog, and the user's own list on the server is empty
        // again.
        await settings.DeleteAgentAsync();
        Assert.Equal(RouteKind.Catalog, model.Route.Kind);
        Assert.Empty(await api.AgentsAsync(AgentCatalogScope.Mine, Cancel));
    }

    [Fact]
    public async Task ResourcesAndBoundWorkflowsAreSavedFromTheEditors()
    {
        var id = await CreatedAsync();
        var settings = await SettingsAsync(id);
        // Each settings section loads its data only when it is selected, so each is awaited before
        // it is edited.
        settings.Select(SettingsSection.Skills);
        await Until(() => settings.Skills.Kind == LoadKind.Loaded);
        settings.SetSkill("skill-summary", true);
        settings.Select(SettingsSection.Integrations);
        await Until(() => settings.IntegrationOptions.Kind == LoadKind.Loaded && settings.Toolsets.Kind == LoadKind.Loaded);
        // Web search is one switch, turned off here; the other built-in tools stay on.
        settings.SetToolsets([.. settings.BuiltinToolsets.Select(toolset => toolset.Name).Where(ToolAccessRules.WebToolsets.Contains)], false);
        // With nothing stored every integration starts at write; one is turned off, the other set to read.
        settings.SetIntegration(settings.IntegrationRows.Single(row => row.IntegrationId == "mcp-2"), false);
        settings.SetIntegrationAccess(settings.IntegrationRows.Single(row => row.IntegrationId == "mcp-1"), IntegrationAccess.Read);
        await settings.SaveAsync();
        var agent = (await api.AgentAsync(id, Cancel)).Agent;
        Assert.Contains("skill-summary", agent.SkillIds);
        // After the web toolsets are turned off, files is the only built-in toolset stored.
        Assert.Equal(["files"], agent.Toolsets);
        // The integration turned off is dropped, and the other is stored with read access and a
        // corporate connection.
        Assert.Equal(new AgentIntegration("mcp-1", IntegrationAccess.Read, IntegrationConnection.Corporate), Assert.Single(agent.Integrations));

        var workflows = settings.Workflows;
        // The workflow editor needs its options loaded before Unbound lists them, and a scenario's
        // versions loaded before one can be pinned.
        await workflows.LoadOptionsAsync();
        workflows.Add(workflows.Unbound.First(option => option.Id == "wf-report"));
        await workflows.LoadVersionsAsync("wf-report");
        workflows.Pin("wf-report", "wfv-1");
        await workflows.SaveAsync();
        Assert.Equal("wfv-1", Assert.Single(await api.WorkflowsAsync(id, Cancel)).PinnedVersionId);
    }

    [Fact]
    public async Task AccessIsGrantedAndTheAgentPublishedArchivedAndRestored()
    {
        var id = await CreatedAsync();
        var access = (await SettingsAsync(id)).Access;
        // The access editor loads the stored grants and then the candidates before one of them can
        // be added.
        await access.LoadAsync();
        await access.LoadCandidatesAsync();
        access.Add(access.Options.First(candidate => candidate.SubjectId == "user-2"));
        access.SetOrganizationWide(true);
        await access.SaveAsync();
        Assert.Equal("user-2", Assert.Single((await api.AccessAsync(id, Cancel)).Grants).SubjectId);

        access.PublishSummary = "Первая версия";
        // Publishing refreshes the version list in the background, so the test waits until exactly
        // one version appears.
        await access.PublishAsync();
        await Until(() => access.Versions.Value is { Count: 1 });
        await access.ArchiveAsync();
        Assert.Equal(AgentStatus.Archived, (await api.AgentAsync(id, Cancel)).Agent.Status);
        // Restoring an archived agent that was published returns it to Published, not to Draft.
        await access.RestoreAsync();
        Assert.Equal(AgentStatus.Published, (await api.AgentAsync(id, Cancel)).Agent.Status);
    }

    [Fact]
    public async Task TriggersAreCreatedRunToggledAndTheDailyBudgetSaved()
    {
        var id = await CreatedAsync();
        var triggers = (await SettingsAsync(id)).Triggers;
        await triggers.LoadAsync();
        triggers.StartCreating();
        var form = triggers.Form!;
        // The channel is set first and the rest of the values are replaced afterwards, so these
        // values are the ones saved.
        form.SetChannel(AgentChannel.Web);
        form.Values = form.Values with { Kind = TriggerKind.Cron, Name = "Сводка", Task = "Собери сводку", Cron = "30 21 * * *", Timezone = "Europe/Moscow" };
        await form.SaveAsync();
        // A successful save closes the form and the new trigger appears in the editor's list.
        Assert.Null(triggers.Form);
        var created = triggers.List.Single(trigger => trigger.Kind == TriggerKind.Cron);
        // The next run is the schedule's next occurrence in its time zone.
        Assert.Equal(new TimeSpan(21, 30, 0), TimeZoneInfo.ConvertTime(created.NextRunAt!.Value, TimeZoneInfo.FindSystemTimeZoneById("Europe/Moscow")).TimeOfDay);

        await triggers.RunNowAsync(created);
        Assert.Contains("Собери сводку", (await api.RunsAsync(id, Cancel))[0].Summary);
        // The list is updated in place with the disabled trigger.
        await triggers.ToggleAsync(created, false);
        Assert.False(triggers.List.Single(trigger => trigger.Id == created.Id).Enabled);
        // The budget is typed as text, and saving stores it as the agent's whole maximum number of
        // runs per day.
        triggers.BudgetDraft = "10";
        await triggers.SaveBudgetAsync();
        Assert.Equal(10, (await api.AgentAsync(id, Cancel)).Agent.MaxRunsPerDay);
    }

    [Fact]
    public async Task AWorkflowTriggerUploadsAPickedFileIntoItsRunFields()
    {
        var id = await CreatedAsync();
        var triggers = (await SettingsAsync(id)).Triggers;
        await triggers.LoadAsync();
        triggers.StartCreating();
        var form = triggers.Form!;
        form.SetChannel(AgentChannel.Web);
        form.Values = form.Values with { Kind = TriggerKind.Heartbeat, Interval = "60", Timezone = "Europe/Moscow", IsWorkflow = true };
        // Choosing a scenario loads its run fields in the background, and the file field can be
        // filled only once they are loaded.
        form.SetScenario("wf-report");
        await Until(() => form.RunFields.Kind == LoadKind.Loaded);
        desktop.Next = new PickedFile("data.csv", () => Task.FromResult("a;b"u8.ToArray()));
        // The picked file is uploaded and its file id becomes the value of the field named source.
        await form.PickFileAsync(form.RunFields.Value!.Single(field => field.Type == "file"));
        await form.SaveAsync();
        var saved = (await api.TriggersAsync(id, Cancel)).Single(trigger => trigger.Kind == TriggerKind.Heartbeat);
        // The period field holds a value the test never set, filled in by the form itself.
        Assert.Equal("неделя", saved.FieldValues["period"]!.ToString());
        // The stored source value names a file that exists in the server's file store.
        Assert.True(session.Stub.State.Files.ContainsKey(saved.FieldValues["source"]!.ToString()));
    }

    [Fact]
    public async Task ABotIsConnectedSetToAnswerGroupsAndDisconnectedFromTheForm()
    {
        var id = await CreatedAsync();
        var triggers = (await SettingsAsync(id)).Triggers;
        await triggers.LoadAsync();
        triggers.StartCreating();
        var form = triggers.Form!;
        form.SetChannel(AgentChannel.Telegram);
        // The bot list is loaded before connecting, and the connection state is then read from the
        // form.
        await form.LoadBotsAsync();
        form.Token = "123:secret";
        await form.ConnectBotAsync();
        Assert.True(form.IsBotConnected);
        await form.SetGroupModeAsync("all");
        Assert.Equal("all", Assert.Single(await api.BotsAsync(id, Cancel)).Bot.GroupReplyMode);
        await form.DisconnectBotAsync();
        Assert.Empty(await api.BotsAsync(id, Cancel));
    }

    [Fact]
    public async Task AGatewayKeyIsIssuedShownOnceAndRevoked()
    {
        var id = await CreatedAsync();
        var triggers = (await SettingsAsync(id)).Triggers;
        await triggers.LoadAsync();
        // The agent's existing Api channel trigger is opened, since gateway keys are managed from
        // its form.
        triggers.Configure(triggers.List.Single(trigger => trigger.Channel == AgentChannel.Api));
        var keys = triggers.Form!.Api;
        await keys.LoadAsync();
        // Issuing with no service account chosen issues nothing and sets AccountIssue instead.
        await keys.CreateAsync();
        Assert.NotNull(keys.AccountIssue);
        // The one active service account is chosen and the key is named before issuing again.
        keys.Gateway = keys.Gateway with { ServiceAccountId = keys.ActiveAccounts.Single().Id, Name = "CRM" };
        await keys.CreateAsync();
        // The full secret is available only in the KeyNotice sheet shown right after issuing,
        // while the key list holds the key without it.
        var secret = triggers.Form.Sheet!.Created!;
        Assert.Equal(TriggerSheetKind.KeyNotice, triggers.Form.Sheet.Kind);
        Assert.Equal(secret.Key.Id, Assert.Single(keys.Keys.Value!).Id);
        await keys.RevokeAsync(secret.Key);
        Assert.Empty(await api.ApiKeysAsync(id, Cancel));
    }

    [Fact]
    public async Task RunHistoryListsRunsAndExpandsOneToItsCharge()
    {
        var id = await CreatedAsync();
        var trigger = (await api.TriggersAsync(id, Cancel))[0];
        var run = await api.RunTriggerAsync(id, trigger.Id, Cancel);
        var runs = (await SettingsAsync(id)).Runs;
        await runs.RefreshAsync();
        // The only run is the one made by running the trigger, and its chat can be opened from the
        // history.
        var listed = Assert.Single(runs.List);
        Assert.True(runs.CanOpenChat(listed));
        // Expanding a run loads its detail in the background; the charge is shown as one credit
        // once a ",00" fraction is removed.
        runs.Toggle(listed);
        await Until(() => runs.Detail(run.Id).Kind == LoadKind.Loaded);
        Assert.Equal("1 кр.", RunRules.Credits(runs.Detail(run.Id).Value!.Credits).Replace(",00", ""));

        // The run's chat opens as the chat section opens any chat, with what the run did in it.
        var stack = Zenvivia.UI.App.ChatStack.Over(session.Api);
        // The run's chat is opened as an existing chat that needs no title, so loading only reads
        // its messages, the run summary being the single one.
        using var chat = new Zenvivia.Core.Chat.ConversationModel(listed.ChatId!, stack.Chats, stack.Turns, new(), isNew: false, needsTitle: false);
        await chat.LoadAsync(Cancel);
        Assert.Equal(run.Summary, Assert.Single(chat.Messages).Text);
    }
}
