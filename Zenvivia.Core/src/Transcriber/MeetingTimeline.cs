/*
 * Turns a flat collection of meetings into per-day buckets keyed by the wall-clock date string
 * from DayId. Buckets are made either for each day that has meetings or for a fixed window
 * starting today. Both paths sort by ScheduledFor descending before bucketing, so the order within
 * each day follows from that sort.
 */
using System.Globalization;

namespace Zenvivia.Core.Transcriber;

public static class MeetingTimeline
{
    public const int UpcomingMonths = 1;

    // Group a set of meetings by their human day (newest day first), keeping the
    // meetings inside each day newest first too.
    public static ValueArray<MeetingDay> GroupByDay(
        IEnumerable<Meeting> meetings,
        MeetingCalendar calendar)
    {
        var days = new List<(string Id, DateTimeOffset Date, List<Meeting> Meetings)>();
        // Maps a day id to its index in days, so a later meeting on the same day joins the
        // existing bucket; buckets keep first-seen order, which is newest first because of the
        // sort.
        var byId = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var meeting in meetings.OrderByDescending(meeting => meeting.ScheduledFor))
        {
            var id = DayId(meeting.ScheduledFor, calendar);
            if (byId.TryGetValue(id, out var index))
            {
                days[index].Meetings.Add(meeting);
                continue;
            }

            byId[id] = days.Count;
            // The bucket's Date is the calendar's start of day for the first meeting seen, not
            // that meeting's own time.
            days.Add((id, calendar.StartOfDay(meeting.ScheduledFor), [meeting]));
        }

        return days
            .Select(day => new MeetingDay(
                day.Id,
                day.Date,
                day.Meetings.ToArray()))
            .ToArray();
    }

    // The span shown when opening: today through one month ahead, every day in
    // it present (possibly empty).
    public static ValueArray<MeetingDay> UpcomingDays(
        IEnumerable<Meeting> meetings,
        DateTimeOffset now,
        MeetingCalendar calendar)
    {
        var start = calendar.StartOfDay(now);
        var end = calendar.AddMonths(start, UpcomingMonths);
        // Meetings are kept only when before the day after end, so meetings on the end day itself
        // still count.
        var inclusiveEnd = calendar.AddDays(end, 1);
        var byId = new Dictionary<string, List<Meeting>>(StringComparer.Ordinal);

        foreach (var meeting in meetings.OrderByDescending(meeting => meeting.ScheduledFor))
        {
            if (!MeetingRules.IsUpcoming(meeting, now)
                || meeting.ScheduledFor >= inclusiveEnd)
            {
                continue;
            }

            var id = DayId(meeting.ScheduledFor, calendar);
            if (!byId.TryGetValue(id, out var entries))
            {
                byId[id] = entries = [];
            }

            entries.Add(meeting);
        }

        var days = new List<MeetingDay>();
        // Steps one calendar day at a time with both ends included, so every day in the window
        // gets an entry and days with no bucket get an empty array.
        for (var date = start; date <= end; date = calendar.AddDays(date, 1))
        {
            var id = DayId(date, calendar);
            days.Add(new MeetingDay(
                id,
                date,
                byId.GetValueOrDefault(id, []).ToArray()));
        }

        // The loop builds days oldest first; reversing gives the same newest-first order as
        // GroupByDay.
        days.Reverse();
        return days.ToArray();
    }

    public static string DayId(DateTimeOffset date, MeetingCalendar calendar)
    {
        // Invariant culture keeps the id format the same under any locale, and two instants on the
        // same wall day share one id.
        return calendar.Wall(date).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
