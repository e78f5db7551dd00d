/*
 * Checks the transcriber's pure rules, with no server involved: how meetings are grouped into
 * days, which ones fall in the upcoming window, how status filters sort them, how transcript text
 * is parsed, and how the calendar week is sliced. Every case runs against a calendar fixed at
 * UTC+3, so local-day boundaries come out the same on any machine. Meetings are built with the At
 * helper, and each test asserts on the ids, counts or minute values the rules return.
 */
using Xunit;
using Zenvivia.Core.Transcriber;

namespace Zenvivia.Tests.Transcriber;

/// <summary>The transcriber's rules that shape the feed, the transcript and the calendar week.</summary>
public sealed class MeetingRulesTests
{
    /// <summary>
    /// The offset is fixed at three hours, so a UTC time converts to local time the same way on
    /// every test machine.
    /// </summary>
    private static readonly MeetingCalendar Moscow = MeetingCalendar.Fixed("Europe/Moscow", TimeSpan.FromHours(3));

    /// <summary>
    /// The id also serves as the title, and every meeting belongs to "user-1". A meeting counts as
    /// Published unless a status is given.
    /// </summary>
    private static Meeting At(string id, DateTimeOffset when, MeetingStatus status = MeetingStatus.Published) => new(id, "user-1", id, when, status);

    [Fact]
    public void MeetingsGroupByTheirLocalDayNewestFirst()
    {
        // 22:30 UTC on the 9th is already the 10th in Moscow.
        var days = MeetingTimeline.GroupByDay([
            At("a", new DateTimeOffset(2026, 3, 9, 10, 0, 0, TimeSpan.Zero)),
            At("b", new DateTimeOffset(2026, 3, 9, 22, 30, 0, TimeSpan.Zero)),
            At("c", new DateTimeOffset(2026, 3, 10, 8, 0, 0, TimeSpan.Zero)),
        ], Moscow);
        // Days come back newest first. "a" is 13:00 local on the 9th, while "b" (01:30 local) and
        // "c" (11:00 local) both fall on the 10th.
        Assert.Equal(["2026-03-10", "2026-03-09"], days.Select(day => day.Id));
        // Within a day, meetings are also newest first, so "c" at 11:00 local comes before "b" at
        // 01:30 local.
        Assert.Equal(["c", "b"], days[0].Meetings.Select(m => m.Id));
    }

    [Fact]
    public void UpcomingDaysCoverTodayThroughAMonthWithOnlyScheduledMeetings()
    {
        var now = Moscow.At(2026, 3, 10, 12);
        var days = MeetingTimeline.UpcomingDays([
            At("later", Moscow.At(2026, 3, 12, 9), MeetingStatus.Scheduled),
            At("past", Moscow.At(2026, 3, 10, 9), MeetingStatus.Scheduled),
            At("done", Moscow.At(2026, 3, 12, 10)),
            At("far", Moscow.At(2026, 4, 20, 9), MeetingStatus.Scheduled),
        ], now, Moscow);
        // The window runs from 10 March through 10 April inclusive: 22 March days plus 10 April
        // days makes 32. The last entry is today, so the list runs latest first.
        Assert.Equal(32, days.Count);
        Assert.Equal("2026-03-10", days[^1].Id);
        // "past" started at 09:00, before noon, and is dropped. "done" is not Scheduled. "far" on
        // 20 April lies beyond the window.
        Assert.Equal(["later"], days.SelectMany(day => day.Meetings).Select(m => m.Id));
    }

    [Fact]
    public void StatusFiltersSortMeetingsIntoUpcomingActiveReadyAndAttention()
    {
        var now = Moscow.At(2026, 3, 10, 12);
        Meeting[] meetings =
        [
            At("scheduled", now.AddHours(1), MeetingStatus.Scheduled), At("recording", now, MeetingStatus.RecordingStarted),
            At("ready", now), At("failed", now, MeetingStatus.Failed),
            At("unpublished", now) with { Recipients = [new MeetingRecipient("u2", "Анна", "a@x") { PublishState = PublishState.Error }] },
        ];
        // Collects, in array order, the ids of the meetings that match the filter at the fixed
        // now.
        string[] Count(MeetingFilter filter) => [.. meetings.Where(m => MeetingRules.Matches(m, filter, now)).Select(m => m.Id)];
        Assert.Equal(["scheduled"], Count(MeetingFilter.Scheduled));
        Assert.Equal(["recording"], Count(MeetingFilter.Active));
        // "unpublished" is Published but has a recipient in PublishState.Error, so it lands in
        // both Ready and Attention. The filters are not exclusive.
        Assert.Equal(["ready", "unpublished"], Count(MeetingFilter.Ready));
        Assert.Equal(["failed", "unpublished"], Count(MeetingFilter.Attention));
    }

    [Fact]
    public void PlainTranscriptLinesAreSplitBySpeakerAndTime()
    {
        var meeting = At("m", DateTimeOffset.UnixEpoch) with { Transcript = "[00:05] Анна: Начнём.\n[01:10] Иван: Релиз готов.\nАнна: Отлично." };
        // Names are attributed to known people: an exact name, or a first name only one person has.
        var document = TranscriptParser.Document(meeting, [new DirectoryUser("u2", "Анна", ""), new DirectoryUser("u3", "Иван Петров", "")]);
        Assert.Equal(["Начнём.", "Релиз готов.", "Отлично."], document.Segments.Select(s => s.Text));
        // [00:05] gives 5 seconds and [01:10] gives 70. The third line has no timestamp, so only
        // the first two starts are checked, and ?? -1 would show a missing start as -1.
        Assert.Equal([5.0, 70.0], document.Segments.Take(2).Select(s => s.StartSeconds ?? -1));
        // "Анна" matches exactly. "Иван" resolves to "Иван Петров" because no other user has that
        // first name.
        Assert.Equal(["Анна", "Иван Петров", "Анна"], document.Segments.Select(s => document.SpeakerOf(s)?.Name));
        // Both ends are read as minutes:seconds, so 1:05 becomes 65 and 1:20 becomes 80; the text
        // after the second colon is kept.
        Assert.Equal(new TranscriptTimeRange(65, 80, "привет"), TranscriptParser.TimeRange("1:05 - 1:20: привет"));
        // A range whose end comes before its start gives null rather than a reversed range.
        Assert.Null(TranscriptParser.TimeRange("1:20 - 1:05: назад"));
    }

    [Fact]
    public void TheWeekStartsOnMondayAndLongEventsAreSlicedPerDay()
    {
        var sunday = Moscow.At(2026, 3, 15, 23);
        var monday = CalendarRules.StartOfWeek(sunday, Moscow);
        // Sunday 23:00 local on the 15th belongs to the week that starts at local midnight on
        // Monday the 9th.
        Assert.Equal(Moscow.At(2026, 3, 9), monday);
        var overnight = new CalendarEvent("e", "Ночной релиз") { Start = Moscow.At(2026, 3, 10, 23), End = Moscow.At(2026, 3, 11, 1) };
        var segments = CalendarLayout.Segments([overnight], monday, Moscow);
        // Days are counted from Monday as 0, so the event starting on Tuesday the 10th is cut into
        // day 1 and day 2. Only the first slice is marked IsFirst.
        Assert.Equal([(1, true), (2, false)], segments.Select(s => (s.Day, s.IsFirst)));
        // The first slice runs from 23:00, which is 1380 minutes, to the end of the day at 1440.
        Assert.Equal((1380.0, 1440.0), (segments[0].StartMinute, segments[0].EndMinute));
    }
}
