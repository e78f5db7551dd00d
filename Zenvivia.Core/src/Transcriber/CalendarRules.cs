namespace Zenvivia.Core.Transcriber;

/// Правила календаря: доступность события для записи и сообщения об ошибках календаря.
public static class CalendarRules
{
    const string CalendarFallback = "Не удалось обратиться к календарю. Проверьте подключение и повторите запрос.";

    public static string? AvailabilityReason(CalendarEvent calendarEvent, DateTimeOffset now)
    {
        // A reason supplied with the event takes priority over all local checks.
        if (calendarEvent.UnavailableReason is { } unavailable)
        {
            return unavailable;
        }
        // Covers a missing start, a missing end, or a zero or negative length.
        if (calendarEvent.Start is not { } start || calendarEvent.End is not { } end || end <= start)
        {
            return "Нужно событие с временем начала и окончания";
        }
        // This runs before the link check, so an ended event reports "ended" even without a link.
        if (end <= now)
        {
            return "Встреча уже завершилась";
        }
        if (calendarEvent.TelemostUrl is null)
        {
            return "Добавьте ссылку Телемоста в событие";
        }
        // The limit is 366 days from now to the start. An event that has already started always
        // passes this check.
        return start - now > TimeSpan.FromDays(366)
            ? "Подключение бота можно запланировать не более чем на год вперёд"
            : null;
    }

    public static bool IsAvailable(CalendarEvent calendarEvent, DateTimeOffset now)
        => AvailabilityReason(calendarEvent, now) is null;

    /// Понедельник недели, содержащей <paramref name="date"/>, в часовом поясе календаря.
    public static DateTimeOffset StartOfWeek(DateTimeOffset date, MeetingCalendar calendar)
    {
        // Starting from the start of the day makes the result midnight. For example, Wednesday (3)
        // goes back (3+6)%7 = 2 days.
        var day = calendar.StartOfDay(date);
        var weekday = (int)calendar.Wall(day).DayOfWeek;
        // Воскресенье (0) относится к неделе, начатой в предыдущий понедельник.
        return calendar.AddDays(day, -((weekday + 6) % 7));
    }

    /// Сообщение ошибки записи встречи по коду ошибки сервера, а не по тексту ответа.
    public static string RecordingError(Exception error) => (error as ApiException)?.Server?.Code switch
    {
        "provider_error" => "Календарный сервер отклонил запрос. Проверьте доступ к календарю",
        "authorization_required" => "Войдите в календарь в разделе «Интеграции» и повторите запрос.",
        "calendar_setup_required" => "Завершите настройку календаря в разделе «Интеграции».",
        "not_found" => "Подключение календаря не найдено. Проверьте его в разделе «Интеграции».",
        "event_unavailable" => "Событие больше недоступно для записи. Проверьте его в календаре.",
        "event_ended" => "Встреча уже завершилась.",
        "event_too_far" => "Выберите событие в ближайший год.",
        "too_many_attempts" => "Не удалось повторно запланировать запись этой встречи.",
        _ => "Не удалось поставить встречу на запись. Попробуйте ещё раз.",
    };

    /// Сообщение о недоступности календаря: текст сервера из detail или detail.message,
    /// иначе общий текст.
    public static string ErrorMessage(Exception error, string fallback = CalendarFallback)
    {
        // Any exception other than ApiException gets the fallback text.
        if (error is not ApiException apiException)
        {
            return fallback;
        }

        var server = apiException.Server;
        // With no server payload, the exception's own message is used instead of the fallback.
        if (server is null)
        {
            return apiException.Message;
        }
        var detail = Json.At(server.Body, "detail");
        // A non-empty string detail wins. Otherwise detail.message is used, then the fallback.
        return Json.NonEmpty(detail) ?? Json.NonEmpty(Json.At(detail, "message")) ?? fallback;
    }

    /// Ссылка Телемоста из ответа об ошибке, если сервер её прислал.
    public static string? RecoveryLink(Exception error)
    {
        var url = (error as ApiException)?.Server is { } server
            ? Json.NonEmpty(Json.At(Json.At(server.Body, "detail"), "telemostUrl"))
            : null;
        // The URL is returned only if it passes the same rule as user input.
        return url is not null && MeetingRules.IsTelemostUrl(url) ? url : null;
    }

    /// Можно ли безопасно повторить запись: сервер вернул признак safeToRestart.
    public static bool IsSafeToRestart(Exception error)
        => (error as ApiException)?.Server is { } server
           && Json.Bool(Json.At(Json.At(server.Body, "detail"), "safeToRestart")) == true;
}
