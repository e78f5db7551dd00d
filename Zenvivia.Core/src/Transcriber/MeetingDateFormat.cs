/*
 * Formats meeting instants as Russian date and time strings. Every instance method first passes
 * the instant through Calendar.Wall, then formats the result with an invariant-culture pattern or
 * with the month and weekday tables at the end. The static SeriesMoment and TranscriptTime do not
 * use the calendar.
 */
using System.Globalization;

namespace Zenvivia.Core.Transcriber;

public sealed class MeetingDateFormat(MeetingCalendar calendar) {
  public MeetingCalendar Calendar { get; } = calendar;

  public string DateAndTime(DateTimeOffset date) =>
    Calendar.Wall(date).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

  public string Time(DateTimeOffset date) => Calendar.Wall(date).ToString("HH:mm", CultureInfo.InvariantCulture);
  public string DayMonth(DateTimeOffset date) {
    var value = Calendar.Wall(date); return $"{value.Day} {Months[value.Month - 1]}";
  }
  /// <summary>
  /// Calls Calendar.Wall twice, once through DayMonth and once directly. The no-break space keeps
  /// the year abbreviation on the same line as the year.
  /// </summary>
  public string DayMonthYear(DateTimeOffset date) => $"{DayMonth(date)} {Calendar.Wall(date).Year}\u00A0г.";
  public string WeekdayDayMonth(DateTimeOffset date) => Weekday(date) + ", " + DayMonth(date);
  /// <summary>
  /// DayOfWeek numbers Sunday as 0, which is why the Weekdays table starts with Sunday.
  /// </summary>
  public string Weekday(DateTimeOffset date) => Weekdays[(int)Calendar.Wall(date).DayOfWeek];

  public string DayShortMonth(DateTimeOffset date) {
    var value = Calendar.Wall(date); return $"{value.Day} {ShortMonths[value.Month - 1]}";
  }

  public int Day(DateTimeOffset date) => Calendar.Wall(date).Day;

  /// <summary>
  /// A null timezone raises ArgumentNullException, which is an ArgumentException, so it also
  /// returns the fallback text; any other exception propagates.
  /// </summary>
  public static string SeriesMoment(DateTimeOffset date, string? timezone) {
    TimeZoneInfo zone;
    try { zone = TimeZoneInfo.FindSystemTimeZoneById(timezone!); } catch (Exception exception)
      when (exception is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException) {
      return "Время недоступно";
    }
    return TimeZoneInfo.ConvertTime(date, zone).ToString("dd.MM.yyyy, HH:mm:ss", CultureInfo.InvariantCulture);
  }

  public bool IsSameDay(DateTimeOffset first, DateTimeOffset second) => Calendar.IsSameDay(first, second);

  /// <summary>
  /// Drops the fraction and turns negative and non-finite input into zero. Minutes are not wrapped
  /// into hours, so 125.7 gives 02:05 and 3725 gives 62:05.
  /// </summary>
  public static string TranscriptTime(double seconds) {
    var whole = double.IsFinite(seconds) ? (long)Math.Max(0, Math.Truncate(seconds)) : 0L;
    return $"{whole / 60:00}:{whole % 60:00}";
  }

  private static readonly string[] Months = ["января", "февраля", "марта", "апреля", "мая", "июня",
    "июля", "августа", "сентября", "октября", "ноября", "декабря"];
  private static readonly string[] ShortMonths = ["янв.", "февр.", "мар.", "апр.", "мая", "июн.",
    "июл.", "авг.", "сент.", "окт.", "нояб.", "дек."];
  private static readonly string[] Weekdays = ["Вс", "Пн", "Вт", "Ср", "Чт", "Пт", "Сб"];
}
