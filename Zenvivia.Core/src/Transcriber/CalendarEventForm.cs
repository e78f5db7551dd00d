/*
 * Holds the editable fields of a personal calendar event, created either from the current time or
 * from an existing draft. IsValid checks the fields, and Draft turns them back into a
 * CalendarEventDraft. IsAutomatic picks the integration link; otherwise the trimmed manual URL is
 * used.
 */
namespace Zenvivia.Core.Transcriber;

/// Форма встречи в личном календаре. Встроенный вход Телемоста включён по умолчанию, когда
/// интеграция настроена; ручная ссылка остаётся второй возможностью.
public sealed record CalendarEventForm
{
    public string Title { get; init; } = "";
    public DateTimeOffset Start { get; init; }
    public DateTimeOffset End { get; init; }
    public string Url { get; init; } = "";
    public bool IsAutomatic { get; init; }

    public CalendarEventForm(DateTimeOffset now, bool hasTelemostIntegration)
    {
        // A new event starts five minutes from now and lasts one hour, so now at 12:00 gives 12:05
        // to 13:05.
        Start = now.AddMinutes(5);
        End = now.AddMinutes(65);
        IsAutomatic = hasTelemostIntegration;
    }

    /// Восстанавливает форму из черновика события.
    public CalendarEventForm(CalendarEventDraft draft)
    {
        Title = draft.Title;
        Start = draft.Start;
        End = draft.End;
        // Only a Url link fills Url. An Integration link leaves Url empty and sets IsAutomatic
        // instead.
        if (draft.Link is CalendarEventLink.Url link)
        {
            Url = link.Value;
        }
        IsAutomatic = draft.Link is CalendarEventLink.Integration;
    }

    /// <summary>
    /// End must be later than the later of Start and now, so an event already under way stays valid
    /// until it ends. A title of only whitespace fails.
    /// </summary>
    public bool IsValid(DateTimeOffset now, string? telemostIntegrationId)
        => Title.Trim().Length > 0
           && End > (Start > now ? Start : now)
           && (IsAutomatic ? telemostIntegrationId is not null : MeetingRules.IsTelemostUrl(Url));

    public CalendarEventDraft? Draft(string requestId, string calendarId, string? telemostIntegrationId)
    {
        // In automatic mode with no integration id, no link can be built and Draft returns null.
        // The manual URL is only trimmed here, not validated.
        var link = IsAutomatic
            ? telemostIntegrationId is null ? null : (CalendarEventLink)new CalendarEventLink.Integration(telemostIntegrationId)
            : new CalendarEventLink.Url(Url.Trim());
        return link is null
            ? null
            : new CalendarEventDraft(requestId, calendarId, Title.Trim(), Start, End, link);
    }
}
