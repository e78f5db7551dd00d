/*
 * Runs each agents call of AgentsApi against a stub server and checks it together with the Core
 * rule classes that build its request forms and read its refusals. xUnit's IAsyncLifetime starts a
 * new ApiSession before each test and disposes it after, so a test sees only the server's seeded
 * data plus the agents it creates. Refused calls are caught as ApiException, wrapped by
 * ServerRefusal.From, and mapped back to the form field or grant row the refusal names.
 */
using Xunit;
using Zenvivia.Core;
using Zenvivia.Core.Agents;
using Zenvivia.StubServer;

namespace Zenvivia.Tests.Agents;

/// <summary>The agents jobs through <see cref="AgentsApi"/> and the Core rules that build its requests, against the stand-in.</summary>
public sealed class AgentsApiTests : IAsyncLifetime
{
    private ApiSession session = null!;
    private AgentsApi api = null!;
    /// <summary>
    /// xUnit's per-test token is passed to every call so that aborting the run also cancels pending
    /// requests.
    /// </summary>
    private static CancellationToken Cancel => TestContext.Current.CancellationToken;

    public async ValueTask InitializeAsync()
    {
        session = await ApiSession.StartAsync();
        api = new AgentsApi(session.Api);
    }

    public ValueTask DisposeAsync() => session.DisposeAsync();

    /// <summary>
    /// Asks the slug check for a suggestion for the name alone and creates the agent with that
    /// slug, or with an empty slug when none is offered; the other CreateForm arguments are fixed
    /// as "", "auto" and false.
    /// </summary>
    private async Task<Agent> CreateAsync(string name = "Отчётный агент") =>
        await api.CreateAsync(AgentFormRules.CreateForm(name, (await api.SlugCheckAsync(null, name, cancellation: Cancel)).Suggestion ?? "", "", "auto", false), Cancel);

    [Fact]
    public async Task CreateTakesTheSuggestedSlugAndATakenSlugIsRefusedWithAnOffer()
    {
        var created = await CreateAsync("Отчётный агент");
        Assert.Equal("otchetnyy-agent", created.Slug);
        Assert.Equal(AgentStatus.Draft, created.Status);
        // The slug now belongs to the agent just created, so checking it again reports Unavailable
        // and offers the same slug with "-2" appended.
        var taken = SlugCheckState.From(await api.SlugCheckAsync(created.Slug, cancellation: Cancel));
        Assert.Equal(SlugCheckKind.Unavailable, taken.Kind);
        Assert.Equal("otchetnyy-agent-2", taken.Offer);
        // Creating a second agent with the taken slug is refused, and AgentErrors.Issue maps that
        // refusal to the Slug field rather than to the whole form.
        var refusal = ServerRefusal.From(await Assert.ThrowsAsync<ApiException>(() =>
            api.CreateAsync(AgentFormRules.CreateForm("Другой", created.Slug, "", "auto", false), Cancel)))!;
        Assert.Equal(AgentField.Slug, AgentErrors.Issue(refusal).Field);
    }

    [Fact]
    public async Task BoundWorkflowsAreReplacedInOrderWithAPinnedVersion()
    {
        var agent = await CreateAsync();
        var options = await api.WorkflowOptionsAsync(Cancel);
        // One draft per offered workflow, in the order the server lists them.
        WorkflowDraft[] drafts = [.. options.Select(option => new WorkflowDraft(option.Id, option.Name))];
        // The first draft gets a pinned version and a hint padded with extra spaces; Move then
        // shifts the second draft up by one, so the edited draft is saved second.
        drafts[0] = drafts[0] with { PinnedVersionId = "wfv-2", WhenToUse = "  по   пятницам " };
        var saved = await api.ReplaceWorkflowsAsync(agent.Id, WorkflowDraftRules.Items(WorkflowDraftRules.Move(drafts, drafts[1].Id, -1)), Cancel);
        Assert.Equal(["wf-draft", "wf-report"], saved.Select(binding => binding.ScenarioId));
        // The moved-down draft comes back with pinned version 2 and its hint trimmed, with inner
        // runs of spaces collapsed.
        Assert.Equal((2, "по пятницам"), (saved[1].PinnedVersion, saved[1].WhenToUse));
        Assert.False(saved[0].Available);
    }

    [Fact]
    public async Task AccessGrantsAreSavedAndARefusalPointsAtItsRow()
    {
        var agent = await CreateAsync();
        // The stored grants, turned back into drafts, are the baseline that AccessRules.Form
        // compares the new rows against.
        var saved = AccessRules.Drafts(await api.AccessAsync(agent.Id, Cancel));
        GrantDraft[] draft = [new("user", "user-2", "Анна Смирнова", "use"), new("company", "company-1", "Отдел продаж", "editor")];
        var access = await api.ChangeAccessAsync(agent.Id, AccessRules.Form(saved, draft, false, true)!, Cancel);
        Assert.Equal(2, access.Grants.Count);
        Assert.Equal(AgentScope.Organization, access.Scope);

        // The baseline is rebuilt from the server's answer so the second form is compared with
        // what was actually stored.
        saved = AccessRules.Drafts(access);
        // The added row is a grant for user-1, the session's own user, and the server refuses it.
        GrantDraft[] withSelf = [saved[0], new("user", "user-1", "Я", "editor")];
        var refusal = ServerRefusal.From(await Assert.ThrowsAsync<ApiException>(() =>
            api.ChangeAccessAsync(agent.Id, AccessRules.Form(saved, withSelf, true, true)!, Cancel)));
        // AccessRules.Issue maps the refusal to the row key, built as subject kind and id joined
        // by a colon.
        Assert.Equal("user:user-1", AccessRules.Issue(refusal, saved, withSelf).Key);
    }

    [Fact]
    public async Task TimedTriggerIsCreatedEditedByItsChangesAndRunNowAnswersFromItsTask()
    {
        var agent = await CreateAsync();
        var values = new TriggerFormValues(AgentChannel.Web, TriggerKind.Heartbeat) { Name = "Проверка", Interval = "60", Task = "Проверь почту", Timezone = "Europe/Moscow" };
        // A null issue means these values pass the form rules with empty lists, so the create call
        // below is expected to succeed.
        Assert.Null(TriggerFormRules.Issue(values, [], false, true, []));
        var trigger = await api.CreateTriggerAsync(agent.Id, TriggerFormRules.CreateForm(values), Cancel);
        // UpdateForm compares the values with the created trigger and sends only what changed;
        // moving the interval from 60 to 120 yields the single key interval_minutes.
        var edit = TriggerFormRules.UpdateForm(trigger, values with { Interval = "120" });
        Assert.Equal(["interval_minutes"], edit.Select(pair => pair.Key));
        Assert.Equal(120, (await api.UpdateTriggerAsync(agent.Id, trigger.Id, edit, Cancel)).IntervalMinutes);

        // The run's summary includes the trigger's task text, and that run and its chat are the
        // only ones listed for the agent.
        var run = await api.RunTriggerAsync(agent.Id, trigger.Id, Cancel);
        Assert.Contains("Проверь почту", run.Summary);
        Assert.Equal(run.Id, Assert.Single(await api.RunsAsync(agent.Id, Cancel)).Id);
        Assert.Equal(run.ChatId, Assert.Single(await api.ChatsAsync(agent.Id, Cancel)).Id);
        await api.DeleteTriggerAsync(agent.Id, trigger.Id, Cancel);
        // A new agent already has one trigger, so after the heartbeat trigger is deleted exactly
        // one remains.
        Assert.Single(await api.TriggersAsync(agent.Id, Cancel));
    }

    [Fact]
    public async Task SecondMessageTriggerOfAChannelIsRefusedOnTheKindField()
    {
        var agent = await CreateAsync();
        // A new agent already has a message trigger on the Api channel, so creating another one is
        // refused on the Kind field.
        var refusal = ServerRefusal.From(await Assert.ThrowsAsync<ApiException>(() => api.CreateTriggerAsync(agent.Id,
            TriggerFormRules.CreateForm(new TriggerFormValues(AgentChannel.Api, TriggerKind.Message)), Cancel)))!;
        Assert.Equal(TriggerField.Kind, TriggerFormRules.Issue(refusal)!.Field);
    }

    [Fact]
    public async Task BotConnectsAddsItsMessageTriggerPairsAndLosesARevokedPeer()
    {
        var agent = await CreateAsync();
        var connected = await api.ConnectBotAsync(agent.Id, BotChannel.Telegram, "123:abc", Cancel);
        Assert.Equal(BotStatus.Connected, connected.Bot.Status);
        // Connecting the bot also adds a message trigger on the Telegram channel.
        Assert.Contains(await api.TriggersAsync(agent.Id, Cancel), trigger => trigger.Channel == AgentChannel.Telegram);
        Assert.StartsWith("https://t.me/", (await api.PairingLinkAsync(agent.Id, BotChannel.Telegram, Cancel)).Url);

        // The peer is written straight into the server's state, holding Gate so the write does not
        // interleave with the server's request handling.
        lock (session.Stub.State.Gate)
            session.Stub.State.Agents.Agents[agent.Id].Bots["telegram"].Peers.Add(new() { ["external_chat_id"] = -42, ["username"] = "ann", ["role"] = "allowed" });
        await api.UpdateBotAsync(agent.Id, BotChannel.Telegram, "all", Cancel);
        var bot = Assert.Single(await api.BotsAsync(agent.Id, Cancel));
        // The peer is listed under its username prefixed with "@".
        Assert.Equal(("all", "@ann"), (bot.Bot.GroupReplyMode, Assert.Single(bot.Peers).Name));
        // Peers are revoked by their external chat id, here -42.
        await api.RevokePeerAsync(agent.Id, BotChannel.Telegram, -42, Cancel);
        Assert.Empty(Assert.Single(await api.BotsAsync(agent.Id, Cancel)).Peers);
        await api.DisconnectBotAsync(agent.Id, BotChannel.Telegram, Cancel);
        Assert.Empty(await api.BotsAsync(agent.Id, Cancel));
    }

    [Fact]
    public async Task GatewayKeyIsIssuedWithItsTermShownOnceAndRevoked()
    {
        var agent = await CreateAsync();
        // The expected expiry is computed from the same instant passed to GatewayForm and compared
        // in whole seconds, since the server's timestamp may differ below a second.
        var now = DateTimeOffset.UtcNow;
        var issued = await api.CreateApiKeyAsync(agent.Id, ApiRules.GatewayForm(new GatewayKeyForm { ServiceAccountId = "sa-1", Name = "CRM" }, now), Cancel);
        // Only the issue call returns the full secret, which begins with the key's stored prefix.
        Assert.StartsWith(issued.Key.Prefix, issued.Secret);
        // No term is set on the form, so the key expires 30 days after now.
        Assert.Equal(now.AddDays(30).ToUnixTimeSeconds(), issued.Key.ExpiresAt!.Value.ToUnixTimeSeconds());
        Assert.Contains("Действует до", ApiRules.Expiry(Assert.Single(await api.ApiKeysAsync(agent.Id, Cancel))));
        await api.RevokeApiKeyAsync(agent.Id, issued.Key.Id, Cancel);
        Assert.Empty(await api.ApiKeysAsync(agent.Id, Cancel));
    }
}
