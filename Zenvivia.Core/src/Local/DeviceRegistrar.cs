using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Local;

/// <summary>Why registering this device with the server failed.</summary>
internal sealed partial class RegistrationException : Exception
{
    public Failure Kind { get; }

    /// <summary>The HTTP status of a <see cref="Failure.Rejected"/> answer; otherwise 0.</summary>
    public int Status { get; }

    public enum Failure
    {
        /// <summary>The access token was refused or the token provider requires signing in again.</summary>
        SignedOut,

        /// <summary>The server answered <c>403 Forbidden</c>.</summary>
        Forbidden,

        /// <summary>The server answered <c>426 Upgrade Required</c>: the installed client must be
        /// updated rather than retried.</summary>
        UpdateRequired,

        /// <summary>The server could not be reached or no access token could be obtained — a retry
        /// may succeed.</summary>
        Unreachable,

        /// <summary>The server answered with another status — <see cref="RegistrationException.Status"/>
        /// is the HTTP status.</summary>
        Rejected,

        /// <summary>The server accepted the request but its answer could not be read or did not
        /// carry a usable key and connect URL.</summary>
        MalformedResponse,
    }
}

/// <summary>
/// Registers this computer with the server as a device (a Bearer-authenticated POST to
/// <c>/api/v1/devices</c>) and turns the server's answer into a <see cref="DeviceRecord"/>.
/// </summary>
internal sealed class DeviceRegistrar
{
    private readonly ServerAddress server;
    private readonly IHttpTransport http;
    private readonly IAccessTokenProvider tokens;

    public DeviceRegistrar(ServerAddress server, IHttpTransport http, IAccessTokenProvider tokens)
    {
        this.server = server;
        this.http = http;
        this.tokens = tokens;
    }

    /// <summary>
    /// Registers this device under <paramref name="publicKey"/> with the given description.
    /// </summary>
    /// <remarks>
    /// A <c>401</c> on the first attempt triggers
    /// <see cref="IAccessTokenProvider.AccessTokenAfterRejectionAsync"/> and one retry with the
    /// token it returns. <see cref="SignedOutException"/> from the provider itself is reported as
    /// <see cref="RegistrationException.Failure.SignedOut"/>.
    /// </remarks>
    public async Task<DeviceRecord> RegisterAsync(
        DeviceDescription description,
        string publicKey,
        CancellationToken cancellation = default)
    {
        // The body is built once and sent unchanged on both attempts. Its protocol_version of 1
        // matches the version that Record stores in RegisteredFor.
        var body = new JsonObject
        {
            ["kind"] = "computer",
            ["platform"] = LocalPlatform.Name,
            ["name"] = description.Name,
            ["model"] = description.Model,
            ["os_version"] = description.OsVersion,
            ["app_version"] = description.AppVersion,
            ["protocol_version"] = 1,
            ["public_key"] = publicKey,
            ["capabilities"] = new JsonArray(description.Capabilities.Select(name => (JsonNode?)name).ToArray()),
        };
        var token = await TokenAsync(() => tokens.AccessTokenAsync(cancellation)).ConfigureAwait(false);
        var (head, content) = await PostAsync(body, token, cancellation).ConfigureAwait(false);
        // There is only one retry. A second 401 falls through to SignedOut below.
        if (head.Status == 401)
        {
            // The rejected token is kept in its own local, so the provider is told which token
            // failed even though token is reassigned on the next line.
            var rejected = token;
            token = await TokenAsync(() => tokens.AccessTokenAfterRejectionAsync(rejected, cancellation)).ConfigureAwait(false);
            (head, content) = await PostAsync(body, token, cancellation).ConfigureAwait(false);
        }

        switch (head.Status)
        {
            // Both 200 and 201 count as success.
            case 200:
            case 201:
                var record = Json.Parse(content) is { } response ? Record(response, server, description, publicKey) : null;
                // An unparseable body and an answer that Record refuses are both reported as
                // MalformedResponse.
                return record ?? throw new RegistrationException(RegistrationException.Failure.MalformedResponse, 0);
            case 401:
                throw new RegistrationException(RegistrationException.Failure.SignedOut, 0);
            case 403:
                throw new RegistrationException(RegistrationException.Failure.Forbidden, 0);
            case 426:
                throw new RegistrationException(RegistrationException.Failure.UpdateRequired, 0);
            default:
                // This is the only failure that carries a non-zero Status.
                throw new RegistrationException(RegistrationException.Failure.Rejected, head.Status);
        }
    }

    private static async Task<string> TokenAsync(Func<Task<string>> provide)
    {
        // SignedOutException must be caught before the general clause, which would otherwise
        // report it as Unreachable. Cancellation passes through unwrapped.
        try
        {
            return await provide().ConfigureAwait(false);
        }
        catch (SignedOutException)
        {
            throw new RegistrationException(RegistrationException.Failure.SignedOut, 0);
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            throw new RegistrationException(RegistrationException.Failure.Unreachable, 0);
        }
    }

    private async Task<(HttpResponseHead Head, byte[] Content)> PostAsync(JsonObject body, string token, CancellationToken cancellation)
    {
        var request = new HttpRequest(HttpMethod.Post, server.Url("/api/v1/devices", null))
        {
            Body = WireJson.Bytes(body),
            ContentType = "application/json",
        };
        request.Headers["Authorization"] = "Bearer " + token;
        // Only thrown transport errors become Unreachable, and cancellation propagates. Any HTTP
        // status, error or not, is returned for the caller to classify.
        try
        {
            return await http.SendAsync(request, cancellation).ConfigureAwait(false);
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            throw new RegistrationException(RegistrationException.Failure.Unreachable, 0);
        }
    }

    /// <summary>Reads the server's registration answer. <c>null</c> when a required member is
    /// missing, the server key cannot be imported, or the connect URL is neither <c>wss</c> nor
    /// <c>ws</c> to the local host.</summary>
    internal static DeviceRecord? Record(JsonNode response, ServerAddress server, DeviceDescription description, string publicKey)
    {
        // Blank strings count as missing. server_key must carry both kid and public_key.
        if (WireJson.NonBlank(Json.At(response, "id")) is not { } id
            || WireJson.NonBlank(Json.At(Json.At(response, "server_key"), "kid")) is not { } kid
            || WireJson.NonBlank(Json.At(Json.At(response, "server_key"), "public_key")) is not { } serverPublicKey
            || WireJson.NonBlank(Json.At(response, "connect_url")) is not { } connectUrl
            || !Uri.TryCreate(connectUrl, UriKind.Absolute, out var url))
        {
            return null;
        }

        // The key is imported only to prove it is usable and is disposed at once. The record keeps
        // the original string.
        using (var key = ES256.ImportPublicKey(serverPublicKey))
        {
            if (key is null)
            {
                return null;
            }
        }

        var scheme = url.Scheme.ToLowerInvariant();
        var host = url.Host.ToLowerInvariant();
        // An absolute URI may have no host, for example a file path.
        if (host.Length == 0)
        {
            return null;
        }

        // Plain ws is accepted only to loopback. Uri.Host gives the IPv6 loopback in brackets, so
        // both forms are listed.
        if (scheme != "wss" && !(scheme == "ws" && host is "localhost" or "127.0.0.1" or "::1" or "[::1]"))
        {
            return null;
        }

        return new DeviceRecord
        {
            Id = id,
            Name = WireJson.NonBlank(Json.At(response, "name")) ?? description.Name,
            RunnerId = WireJson.NonBlank(Json.At(response, "runner_id")),
            ServerKey = new ServerKey(kid, serverPublicKey),
            ConnectUrl = url,
            RegisteredFor = new DeviceRecord.Registration(server.Origin.AbsoluteUri, publicKey, description, 1),
        };
    }
}
