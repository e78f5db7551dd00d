namespace Zenvivia.Core;

/// <summary>Carries HTTP requests to the service.</summary>
public interface IHttpTransport
{
    /// <summary>Sends a request and returns the response head with its whole body.</summary>
    Task<(HttpResponseHead Head, byte[] Body)> SendAsync(HttpRequest request, CancellationToken cancellation = default);

    /// <summary>Sends a request and streams the response as it arrives.</summary>
    IAsyncEnumerable<HttpStreamPart> OpenAsync(HttpRequest request, CancellationToken cancellation = default);
}
