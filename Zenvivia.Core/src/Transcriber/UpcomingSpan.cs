/*
 * Splits an ordered sequence of days into display spans, merging each run of consecutive empty
 * days into one span, while every day with meetings gets its own span.
 */
namespace Zenvivia.Core.Transcriber;

// Either a single day with meetings, or a run of consecutive empty days that
// gets collapsed to a single row.
public sealed record UpcomingSpan(ValueArray<MeetingDay> Days)
{
    /// <summary>
    /// A span with no days has an empty id; otherwise it takes its first day's id.
    /// </summary>
    public string Id => Days.Count > 0 ? Days[0].Id : "";

    public IReadOnlyList<Meeting> Meetings
    {
        get
        {
            var meetings = new List<Meeting>();
            meetings.AddRange(Days.SelectMany(day => day.Meetings));
            return meetings.AsReadOnly();
        }
    }

    public static IReadOnlyList<UpcomingSpan> Spans(IEnumerable<MeetingDay> days)
    {
        var spans = new List<List<MeetingDay>>();

        foreach (var day in days)
        {
            // An empty day joins the previous span only if that span is all empty, so days [empty,
            // empty, busy, empty] give three spans.
            if (day.Meetings.Count == 0
                && spans.Count > 0
                && spans[^1].All(item => item.Meetings.Count == 0))
            {
                spans[^1].Add(day);
                continue;
            }

            spans.Add([day]);
        }

        var result = new List<UpcomingSpan>();
        result.AddRange(spans.Select(span => new UpcomingSpan(span.ToArray())));
        return result.AsReadOnly();
    }
}
