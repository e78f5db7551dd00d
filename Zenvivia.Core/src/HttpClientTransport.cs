using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Zenvivia.Core;

/// <summary>
/// Carries requests over <see cref="HttpClient"/>. Each request's own timeout limits the whole
/// exchange, body included; a failure to reach the server becomes a <see cref="TransportException"/>.
/// </summary>
public sealed class HttpClientTransport : IHttpTransport, IDisposable
{
    /// <summary>How long a request may take when it names no limit of its own.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(100);

    private readonly HttpClient client = new(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };

    public async Task<(HttpResponseHead Head, byte[] Body)> SendAsync(HttpRequest request, CancellationToken cancellation = default)
    {
        using var limit = Limit(request, cancellation);
        try
        {
            using var response = await client.SendAsync(Message(request), HttpCompletionOption.ResponseContentRead, limit.Token).ConfigureAwait(false);
            var body = await response.Content.ReadAsByteArrayAsync(limit.Token).ConfigureAwait(false);
            return (Head(response), body);
        }
        catch (Exception error) when (Failure(error, cancellation) is { } failure)
        {
            throw new TransportException(failure, error);
        }
    }

    public async IAsyncEnumerable<HttpStreamPart> OpenAsync(HttpRequest request, [EnumeratorCancellation] CancellationToken cancellation = default)
    {
        using var limit = request.Timeout is null ? CancellationTokenSource.CreateLinkedTokenSource(cancellation) : Limit(request, cancellation);
        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(Message(request), HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (Failure(error, cancellation) is { } failure)
        {
            throw new TransportException(failure, error);
        }

        using (response)
        {
            yield return new HttpStreamPart.Head(Head(response));
            var stream = await response.Content.ReadAsStreamAsync(limit.Token).ConfigureAwait(false);
            var buffer = new byte[16384];
            while (true)
            {
                int read;
                try
                {
                    read = await stream.ReadAsync(buffer, limit.Token).ConfigureAwait(false);
                }
                catch (Exception error) when (Failure(error, cancellation) is { } failure)
                {
                    throw new TransportException(failure == ConnectionFailure.TimedOut ? failure : ConnectionFailure.Lost, error);
                }
                if (read == 0) yield break;
                yield return new HttpStreamPart.Body(buffer.AsSpan(0, read).ToArray());
            }
        }
    }

    public void Dispose() => client.Dispose();

    private static CancellationTokenSource Limit(HttpRequest request, CancellationToken cancellation)
    {
        var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        limit.CancelAfter(request.Timeout ?? DefaultTimeout);
        return limit;
    }

    private static HttpRequestMessage Message(HttpRequest request)
    {
        var message = new HttpRequestMessage(request.Method, request.Url);
        if (request.Body is not null)
        {
            message.Content = new ByteArrayContent(request.Body);
            if (request.ContentType is not null) message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
        }
        foreach (var (name, value) in request.Headers)
        {
            if (!message.Headers.TryAddWithoutValidation(name, value)) message.Content?.Headers.TryAddWithoutValidation(name, value);
        }
        return message;
    }

    private static HttpResponseHead Head(HttpResponseMessage response) => new(
        (int)response.StatusCode,
        response.Headers.Concat(response.Content.Headers).Select(header => KeyValuePair.Create(header.Key, string.Join(", ", header.Value))));

    /// <summary>The caller's own cancellation is no failure; anything else that stops the exchange is.</summary>
    private static ConnectionFailure? Failure(Exception error, CancellationToken cancellation) => error switch
    {
        OperationCanceledException when cancellation.IsCancellationRequested => null,
        OperationCanceledException => ConnectionFailure.TimedOut,
        HttpRequestException { InnerException: SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NetworkUnreachable } } => ConnectionFailure.Offline,
        HttpRequestException { HttpRequestError: HttpRequestError.ResponseEnded } => ConnectionFailure.Lost,
        HttpRequestException or IOException => ConnectionFailure.Unreachable,
        _ => null,
    };
}
