/*
 * Builds an ApiResponder delegate that sends each ApiRequest over the transport with a bearer
 * token and returns the response head and body. After a 401 it asks the token provider for a
 * replacement and retries once. Non-success responses and transport failures are turned into
 * ApiException. The optional gate is checked before any token is fetched.
 */
namespace Zenvivia.Core.Chat;

public static class ApiResponses
{
    public static ApiResponder Over(
        ServerAddress server,
        IAccessTokenProvider tokens,
        IHttpTransport transport,
        LicenseGate? gate = null) =>
        async (request, cancellation) =>
        {
            // Runs outside the try block, so anything Check throws propagates unchanged rather
            // than being converted to ApiException.
            gate?.Check(request);
            try
            {
                string token = await tokens.AccessTokenAsync(cancellation).ConfigureAwait(false);
                var (head, data) = await transport.SendAsync(Http(server, request, token), cancellation).ConfigureAwait(false);
                if (head.Status == 401)
                {
                    string replacement = await tokens.AccessTokenAfterRejectionAsync(token, cancellation).ConfigureAwait(false);
                    // The retry happens only when the provider returns a different token. If it
                    // returns the same one, the original 401 falls through to the error path
                    // below.
                    if (replacement != token)
                    {
                        (head, data) = await transport.SendAsync(Http(server, request, replacement), cancellation).ConfigureAwait(false);
                    }
                }
                // A second 401 after the single retry also lands here and becomes an ApiException
                // built from the server's error body.
                if (!head.IsSuccess)
                {
                    throw new ApiException(ServerError.Parse(head.Status, data));
                }
                return (head, data);
            }
            catch (TransportException caught)
            {
                // A TransportException from either send is rethrown as ApiException, keeping the
                // failure and the original exception as its inner exception.
                throw new ApiException(caught.Failure, caught);
            }
        };

    /// <summary>
    /// A fresh HttpRequest is built for each attempt, so the retry carries the replacement token in
    /// its Authorization header.
    /// </summary>
    private static HttpRequest Http(ServerAddress server, ApiRequest request, string token) =>
        new(request.Method, server.Url(request.Path, request.Query))
        {
            Headers =
            {
                ["Authorization"] = "Bearer " + token,
                ["Accept"] = "application/json",
            },
            Body = request.Body,
            ContentType = request.ContentType,
        };
}
