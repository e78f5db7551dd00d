using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Zenvivia.Core;

/// <summary>
/// Sends authenticated requests to one configured server. The session supplies a token, and a
/// request is retried once with a replacement token after a 401.
/// </summary>
public sealed class ApiClient
{
    private const int ErrorBodyLimit = 1048576;

    private readonly IAccessTokenProvider tokens;
    private readonly IHttpTransport transport;
    private readonly LicenseGate? gate;

    public ApiClient(ServerAddress server, IAccessTokenProvider tokens, IHttpTransport transport, LicenseGate? gate = null)
    {
        this.tokens = tokens;
        this.transport = transport;
        this.gate = gate;
        Server = server;
    }

    public ServerAddress Server { get; }

    public async Task<JsonNode?> SendAsync(ApiRequest request, CancellationToken cancellation = default)
    {
        var data = await DataAsync(request, cancellation).ConfigureAwait(false);
        if (data.Length == 0) return null;
        // Some 2xx commands legitimately carry JSON null, so a Null root is valid when its
        // own bytes say so; any other absence means the root itself was invalid JSON.
        var value = Json.Parse(data);
        if (value is null && !IsJsonNull(data)) throw ApiException.Malformed();
        return value;
    }

    /// <summary>
    /// Surrounding whitespace is ignored, so " null\n" counts as JSON null.
    /// </summary>
    private static bool IsJsonNull(byte[] data) => System.Text.Encoding.UTF8.GetString(data).Trim() == "null";

    public async Task<byte[]> DataAsync(ApiRequest request, CancellationToken cancellation = default)
    {
        // A licence refusal throws before any token is requested or request is sent.
        gate?.Check(request);
        try
        {
            var token = await tokens.AccessTokenAsync(cancellation).ConfigureAwait(false);
            var (head, data) = await transport.SendAsync(Http(request, token), cancellation).ConfigureAwait(false);
            if (head.Status == 401)
            {
                var replacement = await tokens.AccessTokenAfterRejectionAsync(token, cancellation).ConfigureAwait(false);
                // Only a different token earns a second attempt. If the provider hands back the
                // same token, the original 401 response is reported as the error.
                if (replacement != token) (head, data) = await transport.SendAsync(Http(request, replacement), cancellation).ConfigureAwait(false);
            }
            if (!head.IsSuccess) throw new ApiException(ServerError.Parse(head.Status, data));
            return data;
        }
        catch (TransportException failure) { throw new ApiException(failure.Failure, failure); }
    }

    // Streams a response only while it is a success: an error status is buffered (up to a limit) and
    // reported as the same final ApiException as a non-streaming request, never as events.
    public async IAsyncEnumerable<ServerSentEvent> EventsAsync(
        ApiRequest request, [EnumeratorCancellation] CancellationToken cancellation = default)
    {
        gate?.Check(request);
        var token = await tokens.AccessTokenAsync(cancellation).ConfigureAwait(false);
        var renew = true;

        while (true)
        {
            // The parser and error buffer are fresh for each attempt, so bytes from a rejected
            // response never reach the retried stream.
            var parser = new ServerSentEventParser();
            HttpResponseHead? head = null;
            var error = new List<byte>();
            var parts = transport.OpenAsync(Http(request, token, "text/event-stream"), cancellation).GetAsyncEnumerator(cancellation);
            try
            {
                while (true)
                {
                    HttpStreamPart next;
                    try { if (!await parts.MoveNextAsync().ConfigureAwait(false)) break; next = parts.Current; }
                    catch (TransportException caught) { throw new ApiException(caught.Failure, caught); }
                    switch (next)
                    {
                        case HttpStreamPart.Head h: head = h.Value; break;
                        // Body parts that arrive before a head, or under a non-success status,
                        // fall through to the error buffer and are never parsed as events.
                        case HttpStreamPart.Body b when head?.IsSuccess == true:
                            foreach (var decoded in parser.Feed(b.Bytes.Span))
                            {
                                yield return decoded;
                            }
                            break;
                        // Collection stops once ErrorBodyLimit (1 MiB) is reached. The check comes
                        // before the add, so the last chunk may carry the buffer past the limit.
                        case HttpStreamPart.Body b when error.Count < ErrorBodyLimit:
                            error.AddRange(b.Bytes.Span);
                            break;
                    }
                }
            }
            finally
            {
                // This also runs when the consumer stops enumerating early, so the transport
                // stream is always released.
                await parts.DisposeAsync().ConfigureAwait(false);
            }

            // A stream cut off by cancellation reports cancellation rather than a lost connection.
            cancellation.ThrowIfCancellationRequested();
            if (head is null) throw new ApiException(ConnectionFailure.Lost);
            if (head.IsSuccess) yield break;
            // Renew the token once after a 401 and reopen the stream with it.
            if (head.Status == 401 && renew)
            {
                // Cleared before awaiting the provider, so a second 401 in the same call is thrown
                // rather than renewed again.
                renew = false;
                var replacement = await tokens.AccessTokenAfterRejectionAsync(token, cancellation).ConfigureAwait(false);
                if (replacement != token)
                {
                    token = replacement;
                    continue;
                }
            }
            throw new ApiException(ServerError.Parse(head.Status, error.ToArray()));
        }
    }

    private HttpRequest Http(ApiRequest request, string token, string accept = "application/json") => new(request.Method, Server.Url(request.Path, request.Query))
    {
        Headers =
        {
            ["Authorization"] = $"Bearer {token}",
            ["Accept"] = accept,
        },
        Body = request.Body,
        ContentType = request.ContentType,
        Timeout = request.Timeout,
    };
}

/// <summary>The status and headers of an HTTP response.</summary>
public sealed record HttpResponseHead
{
    public HttpResponseHead(int status, IEnumerable<KeyValuePair<string, string>>? headers = null)
    {
        Status = status;
        // Names are case-insensitive per HTTP, so each is folded to lower case once here and
        // callers look headers up by their lower-case names.
        var folded = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, value) in headers ?? [])
        {
            // Names differing only by case collapse to one entry, and the last value wins.
            folded[name.ToLowerInvariant()] = value;
        }
        Headers = folded;
    }

    public int Status { get; }
    public IReadOnlyDictionary<string, string> Headers { get; }
    public bool IsSuccess => Status is >= 200 and < 300;

    /// <summary>
    /// Headers are compared by content, because the record's default comparison would compare the
    /// dictionary by reference.
    /// </summary>
    public bool Equals(HttpResponseHead? other) =>
        other is not null
        && Status == other.Status
        && Headers.Count == other.Headers.Count
        && Headers.All(pair => other.Headers.TryGetValue(pair.Key, out var value) && value == pair.Value);

    /// <summary>
    /// Equal heads always share a status, so hashing on it alone stays consistent with Equals.
    /// </summary>
    public override int GetHashCode() => Status;
}

/// <summary>An HTTP request to send through the transport.</summary>
public sealed record HttpRequest(HttpMethod Method, Uri Url)
{
    public Dictionary<string, string> Headers { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public byte[]? Body { get; init; }
    public string? ContentType { get; init; }
    public TimeSpan? Timeout { get; init; }
}
