/*
 * Decides which agent summaries pass a catalog filter or text search, and builds the short text
 * and labelled marks shown on catalog cards and rows. CatalogRules is a set of stateless static
 * functions. HasActiveSchedule feeds both the Scheduled filter and the schedule mark,
 * NeedsAttention backs the remaining filter, and ConnectionLabel supplies the help text for
 * errored bots in ChannelMarks. ChannelCopy provides the schedule label and the API title those
 * marks use. Results depend only on the arguments passed in.
 */
namespace Zenvivia.Core.Agents;

/// <summary>One catalog status label with its semantic tone.</summary>
public sealed record AgentMark(string Text, AgentTone Tone, string? Help = null);

/// <summary>Pure catalog rules shared by every backend adapter and presenter.</summary>
public static class CatalogRules
{
    /// <summary>
    /// Longest brief shown as a card description; a longer one is cut to 139 characters plus an
    /// ellipsis, so the result never exceeds 140.
    /// </summary>
    public const int BriefLimit = 140;
    /// <summary>
    /// Any counted timed trigger makes the agent scheduled, even when its own Schedule is missing
    /// or inactive; a null Schedule with zero triggers gives false.
    /// </summary>
    public static bool HasActiveSchedule(Agent agent, int timedTriggers) =>
        timedTriggers > 0 || agent.Schedule?.IsActive == true;

    /// <summary>
    /// A missing bot or missing last run never flags the item.
    /// </summary>
    public static bool NeedsAttention(AgentSummary item) =>
        item.Bot?.Status == BotStatus.Error || item.LastRun?.Status is "failed" or "awaiting_user";

    /// <summary>
    /// Every filter value other than All and Scheduled falls through to the attention check;
    /// Scheduled also requires the agent to be enabled.
    /// </summary>
    public static bool Matches(AgentSummary item, CatalogFilter filter) => filter switch
    {
        CatalogFilter.All => true,
        CatalogFilter.Scheduled => HasActiveSchedule(item.Agent, item.TimedTriggers) && item.Agent.Enabled,
        _ => NeedsAttention(item),
    };

    /// <summary>Substring search across the visible catalog fields.</summary>
    public static bool Matches(AgentSummary item, string query)
    {
        // The query is trimmed and lowercased once, and a blank query matches every item.
        var needle = query.Trim().ToLowerInvariant();
        if (needle.Length == 0) return true;
        // A missing bot contributes an empty username, which cannot contain a non-empty needle.
        string[] fields = [item.Agent.Name, item.Agent.Slug, item.Agent.Description, item.Agent.Brief,
            item.Bot?.Username ?? "", item.OwnerName];
        // Both sides are lowercased with the invariant culture and then compared ordinally, so
        // "Бот" finds "бот".
        return fields.Any(field => field.ToLowerInvariant().Contains(needle, StringComparison.Ordinal));
    }

    public static string CardDescription(Agent agent)
    {
        // A description with any non-whitespace text wins over the brief.
        var description = agent.Description.Trim();
        if (description.Length > 0) return description;
        var brief = AgentText.Collapsed(agent.Brief);
        if (brief.Length == 0) return CatalogCopy.NoDescription;
        // Example: a 200-character brief keeps its first 139 characters, drops trailing spaces,
        // then gains "…".
        return brief.Length > BriefLimit ? AgentText.TrimmedSpaces(brief[..(BriefLimit - 1)]) + "…" : brief;
    }

    /// <summary>The runtime state of an agent.</summary>
    public static AgentMark StatusMark(bool enabled) =>
        enabled
            ? new AgentMark("Включён", AgentTone.Success)
            : new AgentMark("Выключен", AgentTone.Neutral);

    /// <summary>Access labels for rows and cards, including the read-only copy for others.</summary>
    public static IReadOnlyList<AgentMark> AccessMarks(Agent agent, AgentViewer viewer, bool hideScope = false)
    {
        var marks = new List<AgentMark>();
        // Organization and draft marks are only shown to viewers who can edit the agent.
        var hasRevision = viewer.CanEditAgent;
        // A null scope matches neither case, so it never counts as unpublished.
        var unpublished = agent.Scope is AgentScope.Organization or AgentScope.Personal;
        if (!hideScope)
        {
            if (agent.Scope.GetValueOrDefault() == AgentScope.Platform) marks.Add(new AgentMark("Системный", AgentTone.Accent));
            if (agent.Scope == AgentScope.Organization && hasRevision)
                marks.Add(new AgentMark("Открыт организации", AgentTone.Accent));
        }
        // Other publication states add no mark; an archived agent is marked for every viewer.
        switch (agent.PublicationStatus)
        {
            case AgentStatus.Draft:
                if (hasRevision && (unpublished || viewer.IsForeign))
                    marks.Add(new AgentMark("Черновик", AgentTone.Neutral));
                break;
            case AgentStatus.Archived:
                marks.Add(new AgentMark("В архиве", AgentTone.Warning));
                break;
        }
        return marks;
    }

    /// <summary>The server's “Бот подключён” / “Бот отключён” / “Ошибка подключения” summary.</summary>
    public static string ConnectionLabel(ChannelBot bot) => bot.Status switch
    {
        BotStatus.Connected => "Бот подключён",
        BotStatus.Error => "Ошибка подключения",
        _ => "Бот отключён",
    };

    /// <summary>Row marks from the bot list, publication state, and trigger runtime state.</summary>
    public static IReadOnlyList<AgentMark> ChannelMarks(Agent agent, IReadOnlyList<ChannelBot> bots,
        IReadOnlyList<AgentTrigger>? triggers, string scheduleText, int timedTriggers = 0)
    {
        // Each bot that is not disabled becomes one mark titled by its channel. On error it is
        // warning-toned, with the last error or the connection label as help; otherwise it is
        // success-toned, with the handle as help unless the username is empty.
        List<AgentMark> marks =
        [
            .. bots.Where(bot => bot.Status is not BotStatus.Disabled).Select(bot =>
                new AgentMark(AgentChannels.Title(bot.Channel), bot.Status is BotStatus.Error
                    ? AgentTone.Warning
                    : AgentTone.Success,
                    bot.Status is BotStatus.Error ? bot.LastError ?? ConnectionLabel(bot)
                        : bot.Username.Length == 0 ? null : bot.Handle))
        ];
        // Without a trigger list, the schedule mark relies on the counted timed triggers and the
        // agent's schedule, and uses the caller's text as help.
        if (triggers is null)
        {
            if (agent.Enabled && HasActiveSchedule(agent, timedTriggers))
                marks.Add(new AgentMark(ChannelCopy.Schedule, AgentTone.Neutral,
                    scheduleText.Length == 0 ? null : scheduleText));
            return marks;
        }
        // Disabled triggers are ignored for both the schedule mark and the API mark.
        var enabled = triggers.Where(trigger => trigger.Enabled).ToList();
        var scheduled = enabled.Where(trigger => TriggerKinds.IsTimed(trigger.Kind)).ToList();
        if (agent.Enabled && scheduled.Count > 0)
        {
            // An unnamed timed trigger is described by its generated schedule text; empty
            // descriptions are dropped and the rest are joined, e.g. "Утро; Вечер".
            var schedules = scheduled.Select(trigger => trigger.Name.Length == 0
                ? TriggerRules.ScheduleText(trigger) : trigger.Name).Where(name => name.Length > 0).ToList();
            marks.Add(new AgentMark(ChannelCopy.Schedule, AgentTone.Neutral,
                schedules.Count == 0 ? null : string.Join("; ", schedules)));
        }
        // A single API mark is added however many enabled API triggers exist, even for a disabled
        // agent.
        if (enabled.Any(trigger => trigger.Channel == AgentChannel.Api))
            marks.Add(new AgentMark(ChannelCopy.Title(AgentChannel.Api), AgentTone.Neutral));
        return marks;
    }
}

/// <summary>
/// Every channel other than Web, Telegram and Max is titled "API".
/// </summary>
public static class ChannelCopy
{
    public const string Schedule = "По расписанию";
    public static string Title(AgentChannel channel) => channel switch
    {
        AgentChannel.Web => "Jalnezo", AgentChannel.Telegram => "Telegram",
        AgentChannel.Max => "MAX", _ => "API",
    };
}
