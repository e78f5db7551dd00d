/*
 * Edits the title, link and time of a scheduled meeting while keeping the original meeting for
 * comparison. Title and link changes are judged on trimmed text, and time changes on whole
 * minutes. CanSave combines these checks: the original must be editable, the new values must be
 * valid, and something must have changed. EffectiveSchedule is the time to send.
 */
namespace Zenvivia.Core.Transcriber;

/// Правка запланированной встречи. Время сравнивается по минуте: секунды и миллисекунды
/// не считаются изменением.
public sealed record EditScheduleForm
{
    /// <summary>
    /// A snapshot of the meeting being edited. Every change check compares against it.
    /// </summary>
    private readonly Meeting original;

    public EditScheduleForm(Meeting meeting)
    {
        original = meeting;
        Title = meeting.Title;
        Link = meeting.TelemostUrl;
        ScheduledAt = meeting.ScheduledFor;
    }

    public string Title { get; init; }
    public string Link { get; init; }
    public DateTimeOffset ScheduledAt { get; init; }

    public string TrimmedTitle => Title.Trim();
    public string TrimmedLink => Link.Trim();
    public bool IsLinkValid => MeetingRules.IsTelemostUrl(Link);
    public string? LinkError => TrimmedLink.Length is not 0 && IsLinkValid is false
        ? "Введите корректную ссылку Телемоста"
        : null;

    /// Сравнение с точностью до минуты, как у <see cref="Minutes"/>.
    public bool IsScheduleChanged => Minutes(ScheduledAt) != Minutes(original.ScheduledFor);

    /// <summary>
    /// If the time is not changed, the original time is checked, so a difference of seconds is
    /// ignored. Either way, the time must be later than now.
    /// </summary>
    public bool IsScheduleValid(DateTimeOffset now)
        => (IsScheduleChanged ? ScheduledAt : original.ScheduledFor) > now;

    public bool IsUnchanged => IsScheduleChanged is false
                               && TrimmedTitle == original.Title
                               && TrimmedLink == original.TelemostUrl;

    public bool CanSave(DateTimeOffset now) => MeetingRules.CanEditSchedule(original, now)
                                               && TrimmedTitle.Length > 0
                                               && IsScheduleValid(now)
                                               && IsLinkValid
                                               && IsUnchanged is false;

    /// <summary>
    /// A changed time is rounded down to the whole minute and returned in UTC, so 10:07:45.300
    /// becomes 10:07:00.
    /// </summary>
    public DateTimeOffset EffectiveSchedule => IsScheduleChanged is false
        ? original.ScheduledFor
        : DateTimeOffset.FromUnixTimeSeconds(Minutes(ScheduledAt) * 60);

    /// <summary>
    /// Floor rounds toward the earlier minute for moments before 1970 as well, so -1 ms gives
    /// minute -1, not 0.
    /// </summary>
    static long Minutes(DateTimeOffset moment) => (long)Math.Floor(moment.ToUnixTimeMilliseconds() / 60000d);
}
