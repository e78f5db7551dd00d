namespace Zenvivia.UI.Shell;

/// <summary>One chat as the sidebar sees it: just enough to title a row and place it in a
/// calendar section.</summary>
public sealed record ChatSummary(string Id, string Title, DateTimeOffset UpdatedAt)
{
    /// <summary>The agent the chat speaks with, shown as the row's subtitle.</summary>
    public string? AgentName { get; init; }

    public bool IsRunning { get; init; }

    public bool IsPinned { get; init; }
}

/// <summary>Groups the chat history the way the sidebar shows it: pinned, today, yesterday,
/// this week, then older. Pure, so the ordering is checked without a window.</summary>
///
/// <remarks>
/// Calendar sections, not rolling windows: "Вчера" and "На этой неделе" are then disjoint
/// by construction, and a chat simply moves when its section is computed again. Chats keep
/// their incoming order within a section; an empty section is dropped rather than shown bare.
/// </remarks>
public static class ChatSections
{
    /// <summary>
    /// Order matches the section index computed below, from 0 for pinned to 4 for older.
    /// </summary>
    private static readonly string[] Titles = ["Закреплённые", "Сегодня", "Вчера", "На этой неделе", "Раньше"];

    public static IReadOnlyList<SidebarGroup> Group(
        IReadOnlyList<ChatSummary> chats,
        string? selectedId,
        DateTimeOffset now,
        TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        // Boundaries fall at local midnight in the given zone. UpdatedAt is compared as an
        // instant, so a chat's own offset doesn't matter.
        var local = TimeZoneInfo.ConvertTime(now, zone);
        var midnight = new DateTimeOffset(local.Date, local.Offset);
        var startOfYesterday = midnight.AddDays(-1);
        // Today plus the six days before it. If today is Wednesday, "this week" covers the
        // previous Thursday through Monday, because today and yesterday have their own sections.
        var startOfWeek = midnight.AddDays(-6);

        // A bucket stays null until its first chat, which is how empty sections are dropped below.
        var buckets = new List<SidebarEntry>?[Titles.Length];
        foreach (var chat in chats)
        {
            // Pinned wins over age — it floats to the top regardless of when it last moved.
            var section = chat.IsPinned ? 0
                : chat.UpdatedAt >= midnight ? 1
                : chat.UpdatedAt >= startOfYesterday ? 2
                : chat.UpdatedAt >= startOfWeek ? 3
                : 4;

            var entry = new SidebarEntry(chat.Id, chat.Title)
            {
                Subtitle = chat.AgentName,
                IsChat = true,
                IsSelected = chat.Id == selectedId,
                IsRunning = chat.IsRunning,
                IsPinned = chat.IsPinned,
            };
            (buckets[section] ??= []).Add(entry);
        }

        return [.. buckets.Select((entries, index) =>
            entries is null ? null : new SidebarGroup(Titles[index], entries)).OfType<SidebarGroup>()];
    }
}
