/*
 * Chooses the channel label shown for each agent chat. Channel tries these in order: the channel
 * stored on the chat, a channel bot whose peers include the chat, the journal chat id, the trigger
 * of the chat's latest run, and prefixes of the chat title. If none of them decides, it ends with
 * the web channel. Rows first finds each chat's latest run by start time and then calls Channel
 * once per chat.
 */
namespace Zenvivia.Core.Agents;

/// <summary>
/// Какой канал показываем у чата: записанный канал, а для чатов без него — по боту,
/// журналу, последнему запуску или названию.
/// </summary>
public static class ChatChannelRules
{
    /// <summary>
    /// Triggers that are shown as scheduled; "manual" is in the set, so a manually started latest
    /// run also reads as scheduled.
    /// </summary>
    public static IReadOnlySet<string> ScheduledTriggers { get; } =
        new HashSet<string>(["heartbeat", "cron", "manual"]);

    public static string Channel(
        AgentChat chat,
        ChannelBot? bot,
        IReadOnlyList<ChannelPeer> peers,
        string? journalChatId,
        AgentRun? latestRun)
    {
        if (chat.Channel is { } recorded)
        {
            // A stored API channel on a chat flagged Scheduled reads as scheduled, not as API.
            return recorded is AgentChannel.Api && chat.Scheduled
                ? "По расписанию"
                : ChannelCopy.Title(recorded);
        }

        if (bot is not null && peers.Any(peer => peer.ChatId == chat.Id))
        {
            return AgentChannels.Title(bot.Channel);
        }
        if (journalChatId == chat.Id)
        {
            return "По расписанию";
        }
        // This is checked before the scheduled set. With no run, the null-conditional yields null
        // and the test fails.
        if (latestRun?.Trigger == "api")
        {
            return ChannelCopy.Title(AgentChannel.Api);
        }
        if (latestRun is not null && ScheduledTriggers.Contains(latestRun.Trigger))
        {
            return "По расписанию";
        }

        // Title guesses come last, e.g. "Telegram · sales" gives the Telegram title, while a plain
        // "Chat" yields null and falls through to Web.
        return ChannelByTitle(chat.Title, bot) ?? ChannelCopy.Title(AgentChannel.Web);
    }

    /// <summary>
    /// Канал чата без записанного канала: название говорит, откуда он.
    /// </summary>
    private static string? ChannelByTitle(string title, ChannelBot? bot)
    {
        if (title.StartsWith("Журнал · ", StringComparison.Ordinal))
        {
            return "По расписанию";
        }
        if (title == "API")
        {
            return ChannelCopy.Title(AgentChannel.Api);
        }
        if (title.StartsWith("Telegram · ", StringComparison.Ordinal))
        {
            return ChannelCopy.Title(AgentChannel.Telegram);
        }
        if (title.StartsWith("MAX · ", StringComparison.Ordinal))
        {
            return ChannelCopy.Title(AgentChannel.Max);
        }
        // A group title without a bot yields null, so such a chat ends up as Web.
        if (title.StartsWith("Группа · ", StringComparison.Ordinal) && bot is not null)
        {
            return AgentChannels.Title(bot.Channel);
        }
        return null;
    }

    /// <summary>
    /// Строки списка чатов с каналом каждого; для канала берётся последний запуск чата.
    /// </summary>
    public static IReadOnlyList<AgentChatRow> Rows(
        IReadOnlyList<AgentChat> chats,
        IReadOnlyList<AgentRun> runs,
        ChannelBot? bot,
        IReadOnlyList<ChannelPeer> peers,
        string? journalChatId)
    {
        var latest = new Dictionary<string, AgentRun>(StringComparer.Ordinal);
        foreach (var run in runs)
        {
            var chatId = run.ChatId;
            if (chatId is null)
            {
                continue;
            }
            // An undated run counts as MinValue and loses to any dated one. When start times are
            // equal, the run seen first stays.
            if (latest.TryGetValue(chatId, out var current)
                && (current.StartedAt ?? DateTimeOffset.MinValue) >= (run.StartedAt ?? DateTimeOffset.MinValue))
            {
                continue;
            }
            latest[chatId] = run;
        }

        return [.. chats.Select(chat => new AgentChatRow(
            chat,
            Channel(chat, bot, peers, journalChatId, latest.GetValueOrDefault(chat.Id))))];
    }
}
