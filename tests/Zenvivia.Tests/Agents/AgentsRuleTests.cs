/*
 * Exercises the agents rules directly with hand-built values, so no server or UI is involved. The
 * rules covered are trigger form validation, trigger limits and request building, cron built from
 * calendar choices and read back, catalogue filtering, agent and access forms, workflow ordering
 * and API key forms. The shared Cron value is a valid web cron trigger. Several facts vary it with
 * record `with` expressions, so a single changed property decides each outcome.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zenvivia.Core.Agents;

namespace Zenvivia.Tests.Agents;

/// <summary>The agents rules whose branches can go wrong: trigger form, calendar, catalogue, slugs, access, workflows, key terms.</summary>
public sealed class AgentsRuleTests
{
    /// <summary>
    /// A baseline that passes validation when the fourth flag is true. Each variant below changes
    /// one property, so the reported field can be tied to that change.
    /// </summary>
    private static readonly TriggerFormValues Cron = new(AgentChannel.Web, TriggerKind.Cron) { Task = "Сводка", Timezone = "Europe/Moscow" };

    [Fact]
    public void TriggerFormReportsTheFirstBrokenRuleOnItsField()
    {
        // The fourth flag true with the third false gives no issue. Both false is reported on the
        // Bot field, and the third flag true clears that again even with the fourth false.
        Assert.Null(TriggerFormRules.Issue(Cron, [], false, true, []));
        Assert.Equal(TriggerField.Bot, TriggerFormRules.Issue(Cron, [], false, false, [])!.Field);
        Assert.Null(TriggerFormRules.Issue(Cron, [], true, false, []));
        // A whitespace-only cron expression counts as missing, so the blank check runs on trimmed
        // text, not on length.
        Assert.Equal(TriggerField.Cron, TriggerFormRules.Issue(Cron with { Cron = " " }, [], false, true, [])!.Field);
        // Quiet hours that start and end at the same minute are rejected, and the issue lands on
        // the end field, not the start.
        Assert.Equal(TriggerField.QuietEnd, TriggerFormRules.Issue(Cron with { QuietEnabled = true, QuietStart = "22:00", QuietEnd = "22:00" }, [], false, true, [])!.Field);
        Assert.Equal(TriggerField.Task, TriggerFormRules.Issue(Cron with { Task = "" }, [], false, true, [])!.Field);
        // A run limit of 289 is refused on the MaxRuns field.
        Assert.Equal(TriggerField.MaxRuns, TriggerFormRules.Issue(Cron with { MaxRuns = "289" }, [], false, true, [])!.Field);
        var heartbeat = new TriggerFormValues(AgentChannel.Web, TriggerKind.Heartbeat) { Task = "x", Interval = "4" };
        // A heartbeat interval of 4 is refused, while the estimate fact below accepts 60.
        Assert.Equal(TriggerField.Interval, TriggerFormRules.Issue(heartbeat, [], false, true, [])!.Field);
        var field = new WorkflowRunField("period") { Required = true };
        // For a workflow trigger, a required run field with no value is reported as Fields
        // together with that field's name, so the form can point at the exact input.
        var issue = TriggerFormRules.Issue(Cron with { IsWorkflow = true, ScenarioId = "wf" }, [], false, true, [field])!;
        Assert.Equal((TriggerField.Fields, "period"), (issue.Field, issue.FieldName));
    }

    [Fact]
    public void TimedTriggersStopAtTwentyAndAMessageTriggerAtOnePerChannel()
    {
        // Twenty cron triggers block a new heartbeat, so cron and heartbeat count toward one
        // shared cap. Nineteen still allow another.
        var timed = Enumerable.Range(0, 20).Select(index => new AgentTrigger($"t{index}", AgentChannel.Web, TriggerKind.Cron)).ToList();
        Assert.False(TriggerRules.CanCreate(timed, AgentChannel.Web, TriggerKind.Heartbeat));
        // A second message trigger on the same channel is refused.
        Assert.False(TriggerRules.CanCreate([new AgentTrigger("m", AgentChannel.Api, TriggerKind.Message)], AgentChannel.Api, TriggerKind.Message));
        Assert.True(TriggerRules.CanCreate(timed[..19], AgentChannel.Web, TriggerKind.Cron));
    }

    [Fact]
    public void FormSendsAScheduleOnlyForTimedKindsAndTheTargetByChannel()
    {
        // A message trigger sends only channel, kind and name, in that order, with no schedule or
        // target keys.
        Assert.Equal(["channel", "kind", "name"], TriggerFormRules.CreateForm(new(AgentChannel.Api, TriggerKind.Message)).Select(pair => pair.Key));
        var web = TriggerFormRules.CreateForm(Cron with { ChatId = "c1" });
        // On the web channel the chat id goes under target.chat_id.
        Assert.Equal("c1", (string?)web["target"]!["chat_id"]);
        Assert.Equal("new", (string?)TriggerFormRules.CreateForm(Cron with { NewChatEachRun = true })["chat_mode"]);
        // On the Max channel the target is keyed by external_chat_id and holds the numeric peer
        // id, negative values included.
        Assert.Equal(-5, (long?)TriggerFormRules.CreateForm(Cron with { Channel = AgentChannel.Max, PeerId = -5 })["target"]!["external_chat_id"]);
        // With quiet hours off, quiet_hours is either null or absent; the JsonObject indexer
        // returns null in both cases.
        Assert.Null(TriggerFormRules.CreateForm(Cron)["quiet_hours"]);
    }

    [Fact]
    public void IntervalEstimateCountsQuietHoursAcrossMidnightAndWarnsOnALowLimit()
    {
        var heartbeat = new TriggerFormValues(AgentChannel.Web, TriggerKind.Heartbeat) { Interval = "60", MaxRuns = "10" };
        // One run every 60 minutes over a day gives 24 runs.
        Assert.Equal(24, TriggerFormRules.IntervalRunEstimate(heartbeat));
        // Quiet hours from 22:00 to 07:00 wrap past midnight and cover 9 hours, so 24 − 9 = 15
        // runs remain.
        Assert.Equal(15, TriggerFormRules.IntervalRunEstimate(heartbeat with { QuietEnabled = true, QuietStart = "22:00", QuietEnd = "07:00" }));
        // A limit of 10 is below the estimate of 24, so the warning names the estimate. A limit of
        // 24 raises no warning.
        Assert.Contains("до 24", TriggerFormRules.RunLimitWarning(heartbeat));
        Assert.Null(TriggerFormRules.RunLimitWarning(heartbeat with { MaxRuns = "24" }));
        // WholeNumber trims surrounding spaces but rejects an explicit plus sign.
        Assert.Equal(5, TriggerFormRules.WholeNumber(" 5 "));
        Assert.Null(TriggerFormRules.WholeNumber("+5"));
    }

    [Fact]
    public void CalendarBuildsCronAndReadsPresetsBack()
    {
        // Monthly at 09:30 on day 15 builds minute 30, hour 9 and day-of-month 15.
        Assert.Equal("30 9 15 * *", new CalendarSelection { Frequency = CalendarFrequency.Monthly, Time = "09:30", MonthDay = 15 }.Built);
        // Weekly days are deduplicated and sorted, so [5, 1, 1] becomes 1,5.
        Assert.Equal("0 8 * * 1,5", new CalendarSelection { Frequency = CalendarFrequency.Weekly, Time = "08:00", Days = [5, 1, 1] }.Built);
        // A weekly selection holding only day 7 and the default time builds no expression.
        Assert.Null(new CalendarSelection { Frequency = CalendarFrequency.Weekly, Days = [7] }.Built);
        // An unpadded hour such as 9:00 makes the daily build fail.
        Assert.Null(new CalendarSelection { Frequency = CalendarFrequency.Daily, Time = "9:00" }.Built);
        // Reading back, a 1-5 weekday range maps to the Weekdays preset.
        Assert.Equal(CalendarFrequency.Weekdays, CalendarSelection.FromCron("5 9 * * 1-5").Frequency);
        // A day list maps to Weekly, and minute 5 hour 9 reads back as the zero-padded time 09:05.
        Assert.Equal(("09:05", CalendarFrequency.Weekly), (CalendarSelection.FromCron("5 9 * * 1,2,3").Time, CalendarSelection.FromCron("5 9 * * 1,2,3").Frequency));
        // Step syntax fits no preset and falls to Custom.
        Assert.Equal(CalendarFrequency.Custom, CalendarSelection.FromCron("*/5 * * * *").Frequency);
        // Day 31 still reads as Monthly, so FromCron accepts days that some months lack.
        Assert.Equal(CalendarFrequency.Monthly, CalendarSelection.FromCron("0 9 31 * *").Frequency);
    }

    /// <summary>
    /// Builds a catalogue entry. A bot status adds one Telegram bot named "bot_" plus the agent
    /// name, a run status sets the last run, and timed sets the count of timed triggers.
    /// </summary>
    private static AgentSummary Item(string name, BotStatus? bot = null, string? run = null, int timed = 0, bool enabled = true) =>
        new(new Agent("id-" + name, name) { Enabled = enabled })
        {
            Bots = bot is { } status ? [new ChannelBot(BotChannel.Telegram) { Status = status, Username = "bot_" + name }] : [],
            LastRun = run is null ? null : new AgentRun("r") { Status = run },
            TimedTriggers = timed,
        };

    [Fact]
    public void CatalogueFiltersScheduleAttentionAndSearch()
    {
        AgentSummary[] items = [Item("a", timed: 1), Item("b", timed: 1, enabled: false), Item("c", BotStatus.Error), Item("d", run: "awaiting_user"), Item("e", run: "done")];
        // Scheduled keeps only enabled agents that have timed triggers, so the disabled b is
        // dropped.
        Assert.Equal(["a"], items.Where(item => CatalogRules.Matches(item, CatalogFilter.Scheduled)).Select(item => item.Agent.Name));
        // Attention picks the bot in error and the run awaiting the user, but not the finished
        // run.
        Assert.Equal(["c", "d"], items.Where(item => CatalogRules.Matches(item, CatalogFilter.Attention)).Select(item => item.Agent.Name));
        // Search trims the query, ignores case and matches the bot's username.
        Assert.Equal(["c"], items.Where(item => CatalogRules.Matches(item, " BOT_C ")).Select(item => item.Agent.Name));
        // An empty query matches all five entries.
        Assert.Equal(5, items.Count(item => CatalogRules.Matches(item, "")));
    }

    [Fact]
    public void SlugIsNormalizedLeftOutWhenEmptyAndARefusalCarriesItsOffer()
    {
        // The slug is trimmed and lower-cased before sending.
        Assert.Equal("my-agent", (string?)AgentFormRules.CreateForm(" A ", "  My-Agent ", "", "auto", false)["slug"]);
        // A blank slug leaves the key out entirely rather than sending an empty value.
        Assert.False(AgentFormRules.CreateForm("A", "  ", "", "auto", true).ContainsKey("slug"));
        // The last flag set to true sends scope "platform".
        Assert.Equal("platform", (string?)AgentFormRules.CreateForm("A", "", "", "auto", true)["scope"]);
        // The taken code gives the taken message and carries the server's suggestion as the offer.
        var taken = SlugCheckState.From(new SlugCheck(false) { Code = "agent_slug_taken", Suggestion = "a-2" });
        Assert.Equal(("Это кодовое имя уже занято.", "a-2"), (taken.Refusal, taken.Offer));
        // Without a code, the generic unsuitable message is used.
        Assert.Equal("Это кодовое имя не подходит.", SlugCheckState.From(new SlugCheck(false)).Refusal);
        Assert.Null(SlugCheckState.Available.Refusal);
    }

    [Fact]
    public void AccessChangesPutRevocationsFirstAndAnIssueOnARevokedRowNamesIt()
    {
        GrantDraft ann = new("user", "u2", "Анна", "use"), team = new("company", "c1", "Отдел", "editor");
        GrantDraft[] saved = [ann, team], draft = [team with { Level = "use" }, new("user", "u3", "Иван", "use")];
        // Changes are keyed "kind:id". Анна is absent from the draft, so her revocation comes
        // first with a null level, followed by the lowered team level and the new user in draft
        // order.
        Assert.Equal([("user:u2", null), ("company:c1", "use"), ("user:u3", "use")], AccessRules.Changes(saved, draft).Select(change => (change.Key, change.Level)));
        // Identical saved and draft lists with both flags false give nothing to send. The fourth
        // flag alone produces a form with scope "organization".
        Assert.Null(AccessRules.Form(saved, saved, false, false));
        Assert.Equal("organization", (string?)AccessRules.Form(saved, saved, false, true)!["scope"]);
        // Index 0 resolves to Анна, whose row survives only in the saved list after revocation,
        // and the message is prefixed with her name.
        var issue = AccessRules.Issue(new ServerRefusal("ACCESS_NOT_FOUND", "x", Index: 0), saved, draft);
        Assert.StartsWith("Анна: ", issue.Message);
        // A refusal on the scope field is flagged as a scope issue rather than a row issue.
        Assert.True(AccessRules.Issue(new ServerRefusal("X", "x", "scope"), saved, draft).Scope);
    }

    [Fact]
    public void WorkflowMovesStopAtTheEdgesAndItemsSendOnlyTheContract()
    {
        WorkflowDraft[] drafts = [new("a", "A"), new("b", "B") { PinnedVersion = 3, Reason = "archived" }];
        // Moving past an edge, or moving an unknown id, returns the same array instance, so
        // callers can detect "no change" by reference.
        Assert.Same(drafts, WorkflowDraftRules.Move(drafts, "a", -1));
        Assert.Same(drafts, WorkflowDraftRules.Move(drafts, "zzz", 1));
        Assert.Equal(["b", "a"], WorkflowDraftRules.Move(drafts, "a", 1).Select(draft => draft.Id));
        // Each item carries only scenario_id, enabled, when_to_use and pinned_version_id. Other
        // draft values, such as Reason, are not sent.
        Assert.Equal(["scenario_id", "enabled", "when_to_use", "pinned_version_id"], WorkflowDraftRules.Items(drafts)[1]!.AsObject().Select(pair => pair.Key));
    }

    [Fact]
    public void KeyTermsOfferFixedDaysOrNoneAndTheFormWritesTheDateInUtc()
    {
        // Fixed terms of 7, 30, 90 and 180 days are offered, with null meaning no expiry.
        Assert.Equal([7, 30, 90, 180, null], GatewayKeyForm.TtlOptions.Select(option => option.Days));
        // 15:00 at UTC+3 is 12:00 UTC.
        var noon = new DateTimeOffset(2026, 1, 10, 15, 0, 0, TimeSpan.FromHours(3));
        var form = ApiRules.GatewayForm(new GatewayKeyForm { ServiceAccountId = "sa", Name = "  " }, noon);
        // The default term is 30 days, from 10 January to 9 February, written with milliseconds
        // and a Z suffix.
        Assert.Equal("2026-02-09T12:00:00.000Z", (string?)form["expires_at"]);
        // The default spend limit is sent in micro units: 50,000,000,000 micro equals 50,000
        // units.
        Assert.Equal(50_000_000_000, (long?)form["spend_limit_micro"]);
        // A whitespace-only name leaves the name key out.
        Assert.False(form.ContainsKey("name"));
        // Without a term, expires_at is null, and an empty spend limit does not stop the form from
        // being built.
        Assert.Null(ApiRules.GatewayForm(new GatewayKeyForm { TtlDays = null, SpendLimit = "" }, noon)["expires_at"]);
    }
}
