namespace Zenvivia.Core.Agents;

/// <summary>
/// Value is the cron day-of-week number (0 = Sunday) and is what Days holds.
/// </summary>
public sealed record WeekDay(int Value, string Label, string Name);

/// <summary>Form-level refusal: checking, failure, “name is free” or server error.</summary>
public sealed record SlugCheckState(SlugCheckKind Kind, string? Message = null, string? Suggestion = null)
{
    public static SlugCheckState Idle { get; } = new(SlugCheckKind.Idle);
    public static SlugCheckState Checking { get; } = new(SlugCheckKind.Checking);
    public static SlugCheckState Available { get; } = new(SlugCheckKind.Available);
    public static SlugCheckState Failed { get; } = new(SlugCheckKind.Failed);

    public static SlugCheckState Unavailable(string message, string? suggestion = null) =>
        new(SlugCheckKind.Unavailable, message, suggestion);

    /// <summary>
    /// An empty error text falls back to a generic refusal, so an unavailable state built from a
    /// check always carries a message.
    /// </summary>
    public static SlugCheckState From(SlugCheck check) =>
        check.Available
            ? Available
            : Unavailable(AgentErrors.Text(check.Code, check.Message) is { Length: > 0 } text ? text : "Это кодовое имя не подходит.", check.Suggestion);

    /// <summary>Refusal above the field and near the save button.</summary>
    public string? Refusal => Kind == SlugCheckKind.Unavailable ? Message : null;

    /// <summary>Suggested slug, if the server offered one.</summary>
    public string? Offer => Kind == SlugCheckKind.Unavailable ? Suggestion : null;

    /// <summary>Caption under the field while checking or when confirmed free.</summary>
    public string? StatusText => Kind switch
    {
        SlugCheckKind.Checking => "Проверяем кодовое имя…",
        SlugCheckKind.Available => "Кодовое имя свободно.",
        SlugCheckKind.Failed => "Не удалось проверить кодовое имя — проверим при сохранении.",
        _ => null,
    };
}

/// <summary>
/// Presets and another-schedule mode. Which template, wall time, weekday set or month day form the cron.
/// A custom schedule keeps the expression as-is.
/// </summary>
public sealed record CalendarSelection
{
    public const string TimeError = "Укажите время от 00:00 до 23:59 в формате ЧЧ:ММ.";
    public const string TimeFormat = "ЧЧ:ММ";

    public CalendarFrequency Frequency { get; init; } = CalendarFrequency.Custom;
    public string Time { get; init; } = "09:00";
    public IReadOnlyList<int> Days { get; init; } = [1];
    public int MonthDay { get; init; } = 1;
    public string Cron { get; init; } = "";

    /// <summary>Weekdays in Monday-first order; JS <c>getDay()</c> values are 0..6 (0 = Sunday).</summary>
    public static IReadOnlyList<WeekDay> WeekDays { get; } =
    [
        new(1, "Пн", "Понедельник"),
        new(2, "Вт", "Вторник"),
        new(3, "Ср", "Среда"),
        new(4, "Чт", "Четверг"),
        new(5, "Пт", "Пятница"),
        new(6, "Сб", "Суббота"),
        new(0, "Вс", "Воскресенье"),
    ];

    public static string FrequencyTitle(CalendarFrequency frequency) => frequency switch
    {
        CalendarFrequency.Daily => "Каждый день",
        CalendarFrequency.Weekdays => "По будням",
        CalendarFrequency.Weekly => "По дням недели",
        CalendarFrequency.Monthly => "Раз в месяц",
        _ => "Другое расписание",
    };

    /// <summary>Wall-clock minutes, or <c>null</c> for anything outside 00:00–23:59.</summary>
    public static int? ClockMinutes(string text)
    {
        var parts = text.Split(':');
        // Each part must be exactly two ASCII digits, so "9:00", "+9:00" and "09:00:00" are
        // refused before int.Parse sees them. "23:59" gives 1439.
        if (parts.Length != 2 || parts.Any(part => part.Length != 2 || !part.IsAsciiDigits()))
            return null;
        var hours = int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
        var minutes = int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
        return hours >= 24 || minutes >= 60 ? null : hours * 60 + minutes;
    }

    public static bool IsValidTime(string text) => ClockMinutes(text) is not null && text.Length == 5;

    public string? Built
    {
        get
        {
            if (Frequency == CalendarFrequency.Custom) return Cron;
            if (ClockMinutes(Time) is not int value || Time.Length != 5) return null;
            // For example, "09:30" is 570 minutes: minute 30, hour 9.
            var minute = value % 60;
            var hour = value / 60;
            // Day 31 passes here, and cron then fires only in months that have it.
            if (Frequency == CalendarFrequency.Monthly && (MonthDay < 1 || MonthDay > 31)) return null;
            // Weekly needs at least one day, each 0–6, so 7 for Sunday is refused.
            if (Frequency == CalendarFrequency.Weekly && (Days.Count == 0 || !Days.All(day => day is >= 0 and <= 6)))
                return null;
            // Duplicates and order are dropped: Days [5, 1, 1] gives "1,5", which FromCron reads
            // back as the same set.
            var daysOfWeek = Frequency switch
            {
                CalendarFrequency.Weekdays => "1-5",
                CalendarFrequency.Weekly => string.Join(",", Days.Distinct().Order()),
                _ => "*",
            };
            var dayOfMonth = Frequency == CalendarFrequency.Monthly ? MonthDay.ToString(System.Globalization.CultureInfo.InvariantCulture) : "*";
            // Fields are minute, hour, day of month, month, day of week, unpadded: monthly on the
            // 15th at 09:30 gives "30 9 15 * *".
            return $"{minute} {hour} {dayOfMonth} * {daysOfWeek}";
        }
    }

    /// <summary>Russian caption of the selection: frequency then time.</summary>
    public string Summary => Frequency switch
    {
        CalendarFrequency.Custom => "Своё расписание",
        CalendarFrequency.Weekdays => "По будням" + " в " + Time,
        CalendarFrequency.Monthly => $"Каждый месяц, {MonthDay}-го числа в {Time}",
        CalendarFrequency.Weekly => string.Join(", ", WeekDays.Where(day => Days.Contains(day.Value)).Select(day => day.Label)) + " в " + Time,
        _ => "Каждый день в " + Time,
    };

    /// <summary>
    /// Restores the dropdown state from a saved cron given as shown to the user (local time): presets are matched back,
    /// so reopening a project doesn’t flip a chosen “by weekdays” to “another schedule”.
    /// </summary>
    public static CalendarSelection FromCron(string cron)
    {
        // Any cron that matches no preset stays Custom with its text intact.
        var selection = new CalendarSelection { Cron = cron };
        var parts = cron.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 5 || Number(parts[0], 59) is not int minute || Number(parts[1], 23) is not int hour)
            return selection;
        // Time is set even if the result stays Custom, so switching to a preset starts from the
        // saved time. "5 9" gives "09:05".
        selection = selection with { Time = $"{hour:00}:{minute:00}" };
        var monthly = parts[2];
        var month = parts[3];
        var daysOfWeek = parts[4];
        if (month != "*") return selection;
        if (monthly == "*" && daysOfWeek == "*")
            return selection with { Frequency = CalendarFrequency.Daily };
        // Only the literal "1-5" maps to Weekdays. "1,2,3,4,5" becomes Weekly below.
        if (monthly == "*" && daysOfWeek == "1-5")
            return selection with { Frequency = CalendarFrequency.Weekdays, Days = [1, 2, 3, 4, 5] };
        // Each item must be a single digit 0–6. Ranges, steps or 7 leave it Custom.
        if (monthly == "*" && daysOfWeek.Split(',').All(item => item.Length == 1 && item[0] is >= '0' and <= '6'))
            return selection with
            {
                Frequency = CalendarFrequency.Weekly,
                Days = daysOfWeek.Split(',').Select(item => item[0] - '0').Distinct().Order().ToList(),
            };
        if (daysOfWeek == "*" && Number(monthly, 31) is { } day && day >= 1)
            return selection with { Frequency = CalendarFrequency.Monthly, MonthDay = day };
        return selection;

        static int? Number(string text, int max)
        {
            // Both "5" and "05" parse. Signs and longer numbers are refused.
            if (text.Length is < 1 or > 2 || !text.IsAsciiDigits()) return null;
            var value = int.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            return value <= max ? value : null;
        }
    }
}

/// <summary>Time zone choice shown in a dropdown.</summary>
/// <param name="OffsetSeconds">Current offset of this zone from UTC, east of Greenwich — a readable caption next to the name.</param>
public sealed record TimezoneOption(string Id, string Label, int OffsetSeconds)
{
    /// <summary>Fallback when the machine can’t name its own zone.</summary>
    public const string Fallback = "Europe/Moscow";

    /// <summary>This machine’s zone as an IANA name, e.g. <c>Europe/Moscow</c>.</summary>
    public static string System => Iana(TimeZoneInfo.Local) ?? Fallback;

    /// <summary>IANA name of <paramref name="zone"/>, converting Windows ids; <c>null</c> for an untranslatable zone and for UTC.</summary>
    private static string? Iana(TimeZoneInfo zone)
    {
        if (zone.Id.Length == 0) return null;
        // "Local" names no IANA zone, so it is treated as untranslatable.
        if (zone.HasIanaId) return zone.Id is "Local" ? null : zone.Id;
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var id) ? id : null;
    }

    /// <summary><c>UTC+03:00</c>-style caption; minutes truncate so a half-hour zone reads <c>+05:30</c>.</summary>
    public static string OffsetLabel(int seconds)
    {
        // The sign is printed once from the absolute value: -12600 gives "UTC-03:30", 19800 gives
        // "UTC+05:30".
        var minutes = Math.Abs(seconds) / 60;
        return $"UTC{(seconds < 0 ? "-" : "+")}{minutes / 60:00}:{minutes % 60:00}";
    }

    /// <summary>IANA zones ordered east to west (by offset, then name), de-duplicated by name; <paramref name="selected"/> is injected when it matches none (a project saved under a zone this machine doesn’t have).</summary>
    public static IReadOnlyList<TimezoneOption> All(string selected = "", DateTimeOffset? at = null)
    {
        // One instant for every zone keeps offsets comparable, and around DST changes the order
        // depends on it.
        var now = at ?? DateTimeOffset.UtcNow;
        var offsets = new Dictionary<string, int>(StringComparer.Ordinal);
        // Several system zones can map to one IANA name, and TryAdd keeps the first offset seen.
        foreach (var zone in TimeZoneInfo.GetSystemTimeZones())
            if (Iana(zone) is { } id)
                offsets.TryAdd(id, (int)zone.GetUtcOffset(now).TotalSeconds);
        if (selected.Length > 0 && !offsets.ContainsKey(selected))
            offsets[selected] = TimeZoneInfo.TryFindSystemTimeZoneById(selected, out var zone) ? (int)zone.GetUtcOffset(now).TotalSeconds : 0;
        // Underscores become spaces only in the label. Lowest offset comes first, with ties broken
        // by ordinal Id so the order doesn't depend on culture.
        return offsets
            .Select(pair => new TimezoneOption(pair.Key, OffsetLabel(pair.Value) + " · " + pair.Key.Replace('_', ' '), pair.Value))
            .OrderBy(option => option.OffsetSeconds)
            .ThenBy(option => option.Id, StringComparer.Ordinal)
            .ToList();
    }
}
