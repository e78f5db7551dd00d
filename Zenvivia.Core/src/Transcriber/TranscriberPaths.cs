/*
 * Validates meeting identifiers before they enter a request path, and bounds a request's duration,
 * reporting its own timeout as a connection failure while the caller's cancellation passes through
 * unchanged.
 */
namespace Zenvivia.Core.Transcriber;

internal static class TranscriberPaths
{
    /// <summary>The identifier as a single path segment — refused when it could escape the request.</summary>
    public static string Segment(string id)
    {
        // An identifier such as "a/b" or ".." would reach another route, so it is refused.
        if (id.Length == 0 || id.Contains('/') || id is "." or "..")
        {
            throw new TranscriberServiceException();
        }
        return id;
    }

    public static async Task<T> WithinAsync<T>(
        TimeSpan limit,
        Func<CancellationToken, Task<T>> send,
        CancellationToken cancellation)
    {
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timer.CancelAfter(limit);
        try
        {
            return await send(timer.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // The filter separates the two sources of cancellation: only the timer's expiry
            // becomes a timeout error.
            throw new ApiException(ConnectionFailure.TimedOut);
        }
    }
}
