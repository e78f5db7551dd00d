/*
 * Splits each event that has a valid start and end into one segment per day of a seven-day view
 * and clamps each to minutes within its day, with a minimum length. It then gives overlapping
 * segments side-by-side columns. Hours reads those segment minutes to widen the default hour
 * window only as far as needed, and EventTime formats an event's span as text.
 */
namespace Zenvivia.Core.Transcriber;

/// <summary>Calendar layout pure for Theater/Transcriber/CalendarPage.razor.</summary>
public static class CalendarLayout
{
    public const double HourHeight = 56.0;
    public const double MinimumEventMinutes = 45.0;
    public static readonly HourRange DefaultHours = new(8, 18);

    /// <summary>Bounded semantic event instances for the visible week.</summary>
    public static IReadOnlyList<CalendarSegment> Segments(
        IEnumerable<CalendarEvent> events,
        DateTimeOffset firstDay,
        MeetingCalendar calendar)
    {
        var raw = new List<CalendarSegment>();
        foreach (var item in events)
        {
            // Events lacking a start or end, or ending at or before they start, produce no
            // segments.
            if (item.Start is not { } start || item.End is not { } end || end <= start)
                continue;
            var first = true;
            for (var day = 0; day < 7; day++)
            {
                var dayStart = calendar.AddDays(firstDay, day);
                var dayEnd = calendar.AddDays(firstDay, day + 1);
                if (start >= dayEnd || end <= dayStart)
                    continue;
                // Start is capped at 1395 so that 1395 plus the 45-minute minimum still ends
                // exactly at 1440, midnight.
                var startMinute = Math.Min(1395.0, Minute(start > dayStart ? start : dayStart, calendar));
                // An event running past this day ends at 1440; otherwise its local end is raised
                // to at least start plus 45, so 09:00–09:10 becomes 540–585.
                var endMinute = Math.Min(1440.0,
                    Math.Max(end >= dayEnd ? 1440.0 : Minute(end, calendar), startMinute + MinimumEventMinutes));
                raw.Add(new CalendarSegment(item, day, startMinute, endMinute) { IsFirst = first });
                first = false;
            }
        }

        var result = new List<CalendarSegment>();
        for (var day = 0; day < 7; day++)
        {
            var ordered = raw.Where(segment => segment.Day == day)
                .OrderBy(segment => segment.StartMinute).ThenBy(segment => segment.EndMinute)
                .ThenBy(segment => segment.Event.Id, StringComparer.Ordinal);
            var group = new List<CalendarSegment>();
            var occupied = new List<double>();
            var groupEnd = -1.0;
            foreach (var segment in ordered)
            {
                // A segment starting at or after the group's latest end begins a new group, and
                // the finished group's members all get Columns set to how many columns it used.
                if (segment.StartMinute >= groupEnd)
                {
                    result.AddRange(group.Select(positioned => positioned with { Columns = Math.Max(1, occupied.Count) }));
                    group = [];
                    occupied = [];
                }
                // Takes the leftmost column whose last end is at or before this start. For
                // example, A 540–600 gets 0, B 570–630 gets 1, and C 600–660 reuses 0, so the
                // group has two columns.
                var column = occupied.FindIndex(end => end <= segment.StartMinute);
                if (column < 0)
                {
                    column = occupied.Count;
                    occupied.Add(segment.EndMinute);
                }
                else
                {
                    occupied[column] = segment.EndMinute;
                }
                group.Add(segment with { Column = column });
                groupEnd = Math.Max(groupEnd, segment.EndMinute);
            }
            // Flushes the day's final group, which no later segment closed.
            result.AddRange(group.Select(positioned => positioned with { Columns = Math.Max(1, occupied.Count) }));
        }
        return result;
    }

    /// <summary>Visible working-hour window, expanded only when the week truly requires it.</summary>
    public static HourRange Hours(IReadOnlyCollection<CalendarSegment> segments)
    {
        if (segments.Count == 0) return DefaultHours;
        // Floors start hours and ceils end hours, so segments spanning 450–1000 give 7 and 17 and
        // then range 7–18 after merging with the default.
        var start = Math.Min(segments.Min(segment => (int)(segment.StartMinute / 60.0)),
            DefaultHours.Start);
        var end = Math.Max(segments.Max(segment => (int)Math.Ceiling(segment.EndMinute / 60.0)),
            DefaultHours.End);
        return new HourRange(start, end);
    }
    public static string EventTime(CalendarEvent calendarEvent, MeetingDateFormat format)
    {
        if (calendarEvent.Start is not { } start || calendarEvent.End is not { } end) return "Время не указано";
        var endDay = format.IsSameDay(start, end) ? "" : format.DayShortMonth(end) + ", ";
        return format.Time(start) + " — " + endDay + format.Time(end);
    }

    private static double Minute(DateTimeOffset date, MeetingCalendar calendar)
    {
        var local = calendar.Wall(date);
        // Minute of the day in the calendar's wall time, with seconds kept as a fraction.
        return local.Hour * 60 + local.Minute + local.Second / 60.0;
    }
}

/// <summary>One day's slice of an event, positioned within its overlap group.</summary>
public sealed record CalendarSegment(CalendarEvent Event, int Day, double StartMinute, double EndMinute)
{
    public int Column { get; init; }
    public int Columns { get; init; } = 1;
    public bool IsFirst { get; init; }
    public string Id => $"{Event.Id}#{Day}";
}

/// <summary>Shortest day boundary that represents every positioned instance.</summary>
public readonly record struct HourRange(int Start, int End)
{
    /// <summary>
    /// Stays at zero when End does not exceed Start.
    /// </summary>
    public int Count => Math.Max(0, End - Start);
}
