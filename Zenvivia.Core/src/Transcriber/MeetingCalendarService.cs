/*
 * Client for the server's meeting-calendar endpoints under Base. It lists connections, calendars
 * and events, and asks the server to record an event, attach or create a meeting link, or create
 * an event. Each call builds an ApiRequest, sends it through SendAsync with a time limit, and
 * parses the JSON reply with a FromJson method. A reply that is not the expected shape becomes
 * ApiException.Malformed. The list calls drop rows that fail to parse, except EventsAsync, which
 * rejects the whole reply.
 */
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Transcriber;

// Connected calendars and their events.
public sealed class MeetingCalendarService : IMeetingCalendarService
{
    private readonly ApiClient api;
    /// <summary>
    /// Default limit for every call; only CreateEventAsync uses the longer CreateTimeout.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan CreateTimeout = TimeSpan.FromSeconds(180);
    private const string Base = "/api/v1/meetings/calendar";

    public MeetingCalendarService(ApiClient api) => this.api = api;

    public async Task<IReadOnlyList<CalendarConnection>> ConnectionsAsync(CancellationToken cancellation = default)
    {
        JsonNode? response = await SendAsync(ApiRequest.Get($"{Base}/connections", []), Timeout, cancellation).ConfigureAwait(false);
        if (!Json.IsArray(response)) throw ApiException.Malformed();
        // OfType drops rows for which FromJson returned null, so an unparsable connection is
        // skipped and the rest of the list is still returned.
        return [.. Json.Arr(response).Select(CalendarConnection.FromJson).OfType<CalendarConnection>()];
    }

    public async Task<IReadOnlyList<CalendarOption>> CalendarsAsync(string integrationId, CancellationToken cancellation = default)
    {
        JsonNode? response = await SendAsync(ApiRequest.Get(Path(integrationId, "calendars"), []), Timeout, cancellation).ConfigureAwait(false);
        if (!Json.IsArray(response)) throw ApiException.Malformed();
        return [.. Json.Arr(response).Select(CalendarOption.FromJson).OfType<CalendarOption>()];
    }

    // Every row must parse as an event, otherwise the whole response counts as malformed.
    public async Task<IReadOnlyList<CalendarEvent>> EventsAsync(string integrationId, string calendarId,
        DateTimeOffset from, DateTimeOffset to, CancellationToken cancellation = default)
    {
        // calendarId, time_min and time_max go as query parameters, and both bounds are formatted
        // by MeetingDates.Iso.
        ApiRequest request = ApiRequest.Get(Path(integrationId, "events"),
        [
            new("calendar_id", calendarId),
            new("time_min", MeetingDates.Iso(from)),
            new("time_max", MeetingDates.Iso(to)),
        ]);
        JsonNode? response = await SendAsync(request, Timeout, cancellation).ConfigureAwait(false);
        if (!Json.IsArray(response)) throw ApiException.Malformed();
        IReadOnlyList<JsonNode> rows = Json.Arr(response);
        IReadOnlyList<CalendarEvent> events = [.. rows.Select(CalendarEvent.FromJson).OfType<CalendarEvent>()];
        // OfType has already dropped any row that failed to parse, so comparing the counts turns
        // that into a failure: for example, 5 rows but 4 events throws.
        if (events.Count != rows.Count) throw ApiException.Malformed();
        return events;
    }

    public async Task<MeetingCreateResult> RecordAsync(string integrationId, string calendarId, string eventId,
        CancellationToken cancellation = default)
    {
        JsonObject body = new() { ["calendar_id"] = calendarId, ["event_id"] = eventId };
        ApiRequest request = ApiRequest.Json(HttpMethod.Post, Path(integrationId, "record"), body);
        JsonNode? response = await SendAsync(request, Timeout, cancellation).ConfigureAwait(false);
        // A null or unparsable reply has no result to return, so it is reported as malformed.
        return MeetingCreateResult.FromJson(response) ?? throw ApiException.Malformed();
    }

    public async Task<CalendarEvent> AddLinkAsync(string integrationId, string calendarId, string eventId,
        string telemostUrl, CancellationToken cancellation = default)
    {
        // Unlike CreateLinkAsync, the client supplies the Telemost URL itself, and the server
        // returns the updated event.
        JsonObject body = new() { ["calendar_id"] = calendarId, ["event_id"] = eventId, ["telemost_url"] = telemostUrl };
        ApiRequest request = ApiRequest.Json(HttpMethod.Patch, Path(integrationId, "event-link"), body);
        return Event(await SendAsync(request, Timeout, cancellation).ConfigureAwait(false));
    }

    // Asks the server to create the link through the given Telemost integration.
    public async Task<CalendarEvent> CreateLinkAsync(string integrationId, string calendarId, string eventId,
        string telemostIntegrationId, CancellationToken cancellation = default)
    {
        JsonObject body = new()
        {
            ["calendar_id"] = calendarId,
            ["event_id"] = eventId,
            ["telemost_integration_id"] = telemostIntegrationId,
        };
        ApiRequest request = ApiRequest.Json(HttpMethod.Post, Path(integrationId, "create-link"), body);
        return Event(await SendAsync(request, Timeout, cancellation).ConfigureAwait(false));
    }

    // Creates an event on a specific calendar and gets it back as a CalendarEvent.
    public async Task<CalendarEvent> CreateEventAsync(string integrationId, CalendarEventDraft draft,
        CancellationToken cancellation = default)
    {
        ApiRequest request = ApiRequest.Json(HttpMethod.Post, Path(integrationId, "create-event"), draft.Body());
        return Event(await SendAsync(request, CreateTimeout, cancellation).ConfigureAwait(false));
    }

    /// <summary>
    /// The same limit is set as the request's own Timeout and is also passed to
    /// TranscriberPaths.WithinAsync, which hands its token on to ApiClient.
    /// </summary>
    private Task<JsonNode?> SendAsync(ApiRequest request, TimeSpan limit, CancellationToken cancellation) =>
        TranscriberPaths.WithinAsync(limit, token => api.SendAsync(request with { Timeout = limit }, token), cancellation);

    // URL-сегмент: id с `/` ушёл бы в соседний сегмент.
    private static string Path(string integrationId, string action) =>
        $"{Base}/{TranscriberPaths.Segment(integrationId)}/{action}";

    /// <summary>
    /// Shared by the three calls that return a single event; a null parse result becomes Malformed.
    /// </summary>
    private static CalendarEvent Event(JsonNode? json) => CalendarEvent.FromJson(json) ?? throw ApiException.Malformed();
}
