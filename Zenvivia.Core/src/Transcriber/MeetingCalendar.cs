/*
 * Converts between absolute instants and wall-clock times in one time zone, so meeting dates can
 * be built, shifted and compared the way the user's local calendar shows them. Each calculation
 * takes the wall time, does the arithmetic on it, and passes the result to Moment, which maps it
 * back to an offset in the same zone.
 */
namespace Zenvivia.Core.Transcriber;

public sealed class MeetingCalendar(TimeZoneInfo timeZone) : IEquatable<MeetingCalendar>
{
    public static MeetingCalendar Local => new(TimeZoneInfo.Local);

    public static MeetingCalendar Fixed(string identifier, TimeSpan offset)
    {
        TimeZoneInfo timeZone = TimeZoneInfo.CreateCustomTimeZone(identifier, offset, identifier, identifier);
        return new(timeZone);
    }

    public TimeZoneInfo TimeZone { get; } = timeZone;

    /// <summary>
    /// Reports an IANA name where it can: a Windows-style Id is converted if a mapping exists, and
    /// otherwise the raw Id is returned.
    /// </summary>
    public string TimeZoneIdentifier => TimeZone.HasIanaId ? TimeZone.Id : (TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZone.Id, out string? iana) ? iana : TimeZone.Id);
    public DateTime Wall(DateTimeOffset moment) => DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(moment, TimeZone).DateTime, DateTimeKind.Unspecified);
    public DateTimeOffset Moment(DateTime wall)
    {
        DateTime value = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
        // A wall time inside a spring-forward gap does not exist, so it is moved one hour later
        // before its offset is looked up.
        if (TimeZone.IsInvalidTime(value)) value = value.AddHours(1);
        return new(value, TimeZone.GetUtcOffset(value));
    }
    public DateTimeOffset At(int year, int month, int day, int hour = 0, int minute = 0) => Moment(new DateTime(year, month, day, hour, minute, 0));
    public DateTimeOffset StartOfDay(DateTimeOffset moment) => Moment(Wall(moment).Date);
    public DateTimeOffset AddDays(DateTimeOffset moment, int days) => Moment(Wall(moment).AddDays(days));
    public DateTimeOffset AddMonths(DateTimeOffset moment, int months) => Moment(Wall(moment).AddMonths(months));
    public bool IsSameDay(DateTimeOffset first, DateTimeOffset second) => Wall(first).Date == Wall(second).Date;

    public bool Equals(MeetingCalendar? other) => other is not null && TimeZone.Equals(other.TimeZone);
    public override bool Equals(object? obj) => Equals(obj as MeetingCalendar);
    public override int GetHashCode() => TimeZone.Id.GetHashCode(StringComparison.Ordinal);
}
