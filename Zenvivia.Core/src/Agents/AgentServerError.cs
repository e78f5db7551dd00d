namespace Zenvivia.Core.Agents;

/// <summary>A structured server refusal, shaped like SwiftUI's ApiError.</summary>
public sealed record ServerRefusal(
    string Code, string Message, string? Target = null, int? Index = null,
    int Status = 400)
{
    /// <summary>Reads the structured refusal carried by an API error, if it has a code.</summary>
    public static ServerRefusal? From(Exception error) =>
        error is ApiException { Server.Code: { Length: > 0 } code } api
            ? new ServerRefusal(code, api.Server.Message, api.Server.Target,
                AgentsJson.Whole(Json.At(api.Server.Body!, "detail"), "index"), api.Server.Status)
            : null;

    /// <summary>The message surfaced by platform dialogs for a status code.</summary>
    public static string Fallback(int status) => ServerError.FallbackMessage(status);
}

/// <summary>Shared, non-mutating agent-error checks.</summary>
public static class AgentErrorChecks
{
    /// <summary>
    /// Only an ApiException that carries a server response with status 404 counts. Any other
    /// exception is never treated as not found.
    /// </summary>
    public static bool IsNotFound(this Exception error) => error.HttpStatus() == 404;
    /// <summary>
    /// Null when the error is not an ApiException or has no server response, so callers can tell a
    /// missing status from a real code.
    /// </summary>
    public static int? HttpStatus(this Exception error) => (error as ApiException)?.Server?.Status;
}
