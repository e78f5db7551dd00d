namespace Zenvivia.Core.Projects;

/// <summary>
/// Raised locally for an id that cannot be used as a route path segment.
/// </summary>
public sealed class ProjectsServiceException : Exception
{
    /// <summary>
    /// FailureText shows this fixed message to the user unchanged, so it must stay user-facing.
    /// </summary>
    public ProjectsServiceException()
        : base("Не удалось выполнить запрос: неверный идентификатор.")
    {
    }
}

/// <summary>
/// PathSegment rejects empty, ".", ".." and any id holding '/', '?' or '#'. For example, "a.b"
/// passes but "a/b" throws ProjectsServiceException.
/// </summary>
public static class ProjectsFailures
{
    /// <summary>
    /// An id rides a route path; an id that is not one path segment is
    /// rejected without a round trip.
    /// </summary>
    public static string PathSegment(string id) =>
        id.Length == 0 || id.Contains('/') || id.Contains('?') || id.Contains('#') || id == "." || id == ".."
            ? throw new ProjectsServiceException()
            : id;

    /// <summary>
    /// The human text a failure shows the user: the server's message, unless
    /// it is only the generic fallback wording for its status — then the
    /// caller's own text; local id failures keep their message, an expired
    /// sign-in gets its own text, anything else the caller's text.
    /// </summary>
    public static string FailureText(Exception error, string fallback) =>
        error switch
        {
            ApiException { Server: { } server } closed =>
                server.Message == ServerError.FallbackMessage(server.Status) ? fallback : server.Message,
            ApiException closed => closed.Message,
            ProjectsServiceException problem => problem.Message,
            SignedOutException => "Вход истёк. Войдите заново.",
            _ => fallback,
        };

    /// <summary>
    /// The server's machine code of a failed call for branching; null for
    /// everything else.
    /// </summary>
    public static string? FailureCode(Exception error) => (error as ApiException)?.Server?.Code;

    /// <summary>
    /// True for a definitive 4xx answer of the server.
    /// </summary>
    public static bool IsClientFailure(Exception error) =>
        (error as ApiException)?.Server?.Status is >= 400 and < 500;

    /// <summary>
    /// True only for an ApiException with no server answer attached; every other exception,
    /// SignedOutException included, gives false.
    /// </summary>
    public static bool IsWithoutResponse(Exception error) =>
        error is ApiException { Server: null };
}
