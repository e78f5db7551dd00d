namespace Zenvivia.Core.Transcriber;

/// <summary>Календари, подключённые к транскрибатору.</summary>
public interface IMeetingCalendarService
{
    Task<IReadOnlyList<CalendarConnection>> ConnectionsAsync(CancellationToken cancellation = default);
    Task<IReadOnlyList<CalendarOption>> CalendarsAsync(string integrationId, CancellationToken cancellation = default);
    Task<IReadOnlyList<CalendarEvent>> EventsAsync(string integrationId, string calendarId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellation = default);
    Task<MeetingCreateResult> RecordAsync(string integrationId, string calendarId, string eventId, CancellationToken cancellation = default);
    Task<CalendarEvent> AddLinkAsync(string integrationId, string calendarId, string eventId, string telemostUrl, CancellationToken cancellation = default);
    Task<CalendarEvent> CreateLinkAsync(string integrationId, string calendarId, string eventId, string telemostIntegrationId, CancellationToken cancellation = default);
    Task<CalendarEvent> CreateEventAsync(string integrationId, CalendarEventDraft draft, CancellationToken cancellation = default);
}
