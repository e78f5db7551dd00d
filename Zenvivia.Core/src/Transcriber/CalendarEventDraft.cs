namespace Zenvivia.Core.Transcriber;

using System.Text.Json.Nodes;

/// <summary>
/// The calendar event a viewer schedules to join a meeting: the client-generated request identifier,
/// the account calendar, the event title, its schedule (closed at both ends on the backend), and the
/// video-call link — field for field the body of <c>POST /calendar/event</c>.
/// </summary>
public sealed record CalendarEventDraft(
    string RequestId,
    string CalendarId,
    string Title,
    System.DateTimeOffset Start,
    System.DateTimeOffset End,
    CalendarEventLink Link
)
{
    /// <summary>The creation request body, with dates serialized in an unambiguous format.</summary>
    public JsonObject Body()
    {
        var body = new JsonObject
        {
            ["request_id"] = RequestId,
            ["calendar_id"] = CalendarId,
            ["title"] = Title,
            ["start"] = MeetingDates.Iso(Start),
            ["end"] = MeetingDates.Iso(End),
        };
        // Exactly one link key is written. A null Link, or any other subtype, matches no case, and
        // the body then carries neither key.
        switch (Link)
        {
            case CalendarEventLink.Url url:
                body["telemost_url"] = url.Value;
                break;
            case CalendarEventLink.Integration integration:
                body["telemost_integration_id"] = integration.Id;
                break;
        }
        // A fresh object on every call, so a caller may change it without affecting later bodies.
        return body;
    }
}
