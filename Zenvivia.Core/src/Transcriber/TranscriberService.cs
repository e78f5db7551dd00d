namespace Zenvivia.Core.Transcriber;

/// <summary>
/// A meeting path segment that escapes its caller's request — empty, relative, or carrying a
/// separator. Identifiers arrive from outside the client, so a shape the API never issues is
/// refused before a request is built.
/// </summary>
public sealed class TranscriberServiceException : Exception
{
    /// <summary>
    /// The message is fixed and names no identifier, so a refused value is never shown back, and
    /// callers cannot tell which check failed.
    /// </summary>
    public TranscriberServiceException() : base("Не удалось обратиться к встрече: неверный идентификатор.") { }
}

/// <summary>
/// The bundle of meeting services the transcriber is built from: the meeting reads ("my" and
/// "available") feeding the dashboard, the calendar events behind scheduled meetings, and the
/// current-user lookup behind the access check — one unit a host or a test substitutes whole.
/// </summary>
public sealed record TranscriberServices(
    IMeetingsService Meetings,
    IMeetingCalendarService Calendar,
    Func<CancellationToken, Task<SessionUser>> CurrentUser
)
{
    /// <summary>The services over one API client's authenticated sessions.</summary>
    public static TranscriberServices Over(ApiClient api) => new(
        Meetings: new MeetingsService(api),
        Calendar: new MeetingCalendarService(api),
        CurrentUser: new AccountService(api).CurrentUserAsync
    );
}
