using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvivia.Core;

/// <summary>
/// One authorization-code step: the URL to open, together with the state and PKCE pair it was
/// issued with, which the caller keeps until the code comes back.
/// </summary>
public sealed record AuthorizationRequest(Uri Url, string State, Pkce Pkce);

/// <summary>
/// A successful token grant. The wire uses snake_case (<c>access_token</c>, <c>expires_in</c>,
/// <c>refresh_token</c>, <c>session_id</c>).
/// </summary>
public sealed record TokenGrant(string AccessToken, int ExpiresIn, string RefreshToken, string SessionId);

/// <summary>
/// What accompanies a refresh token on the wire: the device id, a unix timestamp, and a
/// signature over <see cref="Message"/>.
/// </summary>
public sealed record DeviceProof(string DeviceId, long Timestamp, string Signature)
{
    /// <summary>
    /// The bytes that get signed: <c>zenvivia-refresh/v1\n{device_id}\n{ts}\n{sha256hex(refresh_token)}</c>
    /// where <c>ts</c> is decimal unix seconds.
    /// </summary>
    public static string Message(string deviceId, long timestamp, string refreshToken)
    {
        // The signed text carries the refresh token only as its SHA-256 in lowercase hex. Changing
        // the case or the hash changes the signed bytes, and so the signature.
        var tokenHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(refreshToken)));
        // The field order and the "\n" separators are fixed. Invariant culture keeps the timestamp
        // as plain ASCII digits whatever the user's locale.
        return $"zenvivia-refresh/v1\n{deviceId}\n{timestamp.ToString(CultureInfo.InvariantCulture)}\n{tokenHash}";
    }

    /// <summary>Signs the refresh for this device using a caller-supplied signer.</summary>
    public static DeviceProof Create(string deviceId, string refreshToken, DeviceSigner sign, DateTimeOffset now)
    {
        // Whole seconds. The same value is both signed and stored, so the device_ts sent later
        // matches the signed one.
        var ts = now.ToUnixTimeSeconds();
        return new DeviceProof(deviceId, ts, sign(Message(deviceId, ts, refreshToken)));
    }
}

/// <summary>
/// The OAuth 2.0 authorization-code-with-PKCE client: the <c>client_id</c> and redirect URI are
/// fixed constants, the state and verifier are generated, and the code is validated on the way
/// back in. <see cref="AuthorizationCode"/> refuses a missing or empty code and a state mismatch.
/// </summary>
public sealed class OAuthClient
{
    private readonly IHttpTransport transport;

    public OAuthClient(ServerAddress server, IHttpTransport transport)
    {
        this.transport = transport;
        Server = server;
    }

    /// <summary>The client id, the deep-link redirect URI, and its <c>zenvivia://</c> scheme.</summary>
    public const string ClientId = "zenvivia-desktop";
    public const string RedirectUri = "zenvivia://oauth/callback";
    public const string CallbackScheme = "zenvivia";

    /// <summary>A loopback redirect URI on the given port.</summary>
    public static string LoopbackRedirectUri(int port)
        => "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/oauth/callback";

    public ServerAddress Server { get; }

    /// <summary>
    /// A fresh authorization code URL: the fixed <c>zenvivia-desktop</c> client id, response
    /// type <c>code</c>, the <c>zenvivia://oauth/callback</c> redirect URI unless the caller
    /// passes another one, a generated <c>state</c>, and a generated PKCE pair with the
    /// <c>S256</c> method. <c>code_verifier</c>, <c>refresh_token</c>, authorization codes, and
    /// access tokens never appear in the URL this builds.
    /// </summary>
    public AuthorizationRequest AuthorizationRequest(Pkce? pkce = null, string? state = null, string redirectUri = RedirectUri)
    {
        // The pair and state are generated only when the caller passes none. Both are returned so
        // the callback can be checked and the verifier sent to ExchangeAsync.
        pkce ??= new Pkce();
        state ??= RandomState();
        var url = Server.Url("/api/v1/oauth/authorize", new[]
        {
            new KeyValuePair<string, string>("response_type", "code"),
            new KeyValuePair<string, string>("client_id", ClientId),
            new KeyValuePair<string, string>("redirect_uri", redirectUri),
            new KeyValuePair<string, string>("state", state),
            new KeyValuePair<string, string>("code_challenge", pkce.Challenge),
            new KeyValuePair<string, string>("code_challenge_method", Pkce.Method),
        });
        return new AuthorizationRequest(url, state, pkce);
    }

    /// <summary>A random OAuth state token (high-entropy, matching the client's handling).</summary>
    public static string RandomState() => Pkce.RandomVerifier();

    /// <summary>
    /// The callback half of the round trip. The scheme, host, port and path must match the
    /// redirect URI, the state must equal the one generated, and the code must be present and
    /// non-empty. An error-shaped callback (<c>error</c> / <c>error_description</c>) is reported
    /// as <see cref="SignInFailure.Denied"/>.
    /// </summary>
    public static string AuthorizationCode(Uri callback, string expectedState, string redirectUri = RedirectUri)
    {
        // Scheme and host compare case-insensitively, while port and path must match exactly. The
        // query is not compared, and an unparsable redirectUri is treated as an invalid callback.
        if (!callback.IsAbsoluteUri
            || !Uri.TryCreate(redirectUri, UriKind.Absolute, out var expected)
            || !string.Equals(callback.Scheme, expected.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(callback.Host, expected.Host, StringComparison.OrdinalIgnoreCase)
            || callback.Port != expected.Port
            || callback.AbsolutePath != expected.AbsolutePath)
            throw new SignInException(SignInFailure.InvalidCallback);

        var query = ParseQuery(callback.Query);
        // State is checked before error. A callback with an error but a wrong or missing state
        // reports StateMismatch, not Denied. An empty state counts as missing.
        var state = Optional("state");
        if (state is null || state != expectedState)
            throw new SignInException(SignInFailure.StateMismatch);

        // Error is checked before code, so a callback carrying both is reported as Denied.
        if (Optional("error") is { } error)
            throw new SignInException(SignInFailure.Denied, error, Optional("error_description"));

        if (Optional("code") is not { } code)
            throw new SignInException(SignInFailure.MissingCode);
        return code;

        // An empty value, or a name given without "=", counts as absent.
        string? Optional(string name)
            => query.TryGetValue(name, out var value) && value.Length > 0 ? value : null;
    }

    /// <summary>Exchange an authorization code plus its PKCE verifier for a token grant.</summary>
    public async Task<TokenGrant> ExchangeAsync(string code, string verifier, CancellationToken cancellation = default, string redirectUri = RedirectUri)
        => await TokenAsync(
            new[]
            {
                ("grant_type", "authorization_code"),
                ("code", code),
                ("redirect_uri", redirectUri),
                ("client_id", ClientId),
                ("code_verifier", verifier),
            },
            cancellation).ConfigureAwait(false);

    /// <summary>
    /// Refresh the access token. When a device proof is given, the form also carries
    /// <c>device_id</c>, <c>device_ts</c>, and <c>device_signature</c>; without one they are not sent.
    /// </summary>
    public Task<TokenGrant> RefreshAsync(string refreshToken, DeviceProof? proof = null, CancellationToken cancellation = default)
    {
        var form = new List<(string, string)>
        {
            ("grant_type", "refresh_token"),
            ("refresh_token", refreshToken),
            ("client_id", ClientId),
        };
        if (proof is not null)
        {
            form.Add(("device_id", proof.DeviceId));
            form.Add(("device_ts", proof.Timestamp.ToString(CultureInfo.InvariantCulture)));
            form.Add(("device_signature", proof.Signature));
        }
        // The device fields go after the base fields and are sent only with a proof.
        return TokenAsync(form, cancellation);
    }

    /// <summary>Revoke the session that a refresh token belongs to.</summary>
    public async Task RevokeAsync(string refreshToken, CancellationToken cancellation = default)
        => _ = await PostAsync("/api/v1/oauth/revoke", new[]
        {
            ("token", refreshToken),
            ("client_id", ClientId),
        }, cancellation).ConfigureAwait(false);

    private async Task<TokenGrant> TokenAsync(IReadOnlyList<(string, string)> form, CancellationToken cancellation)
    {
        var body = await PostAsync("/api/v1/oauth/token", form, cancellation).ConfigureAwait(false);
        // A body that is not JSON, or not a JSON object, leaves this null. Every field then reads
        // as missing and the grant is rejected as InvalidResponse.
        JsonObject? document = null;
        try
        {
            document = JsonNode.Parse(body) as JsonObject;
        }
        catch (JsonException)
        {
        }
        var accessToken = ServerError.NonEmpty(document?["access_token"]);
        var refreshToken = ServerError.NonEmpty(document?["refresh_token"]);
        var sessionId = ServerError.NonEmpty(document?["session_id"]);
        var type = ServerError.NonEmpty(document?["token_type"]);
        // An expires_in that is absent or does not read as an int becomes 0, which the check below
        // rejects.
        var expiresIn = document?["expires_in"] is JsonValue value && value.TryGetValue<int>(out var seconds) ? seconds : 0;
        // A missing token_type fails too, since null never equals "bearer".
        if (accessToken is null || refreshToken is null || sessionId is null || expiresIn <= 0
            || !string.Equals(type, "bearer", StringComparison.OrdinalIgnoreCase))
            throw new SignInException(SignInFailure.InvalidResponse);
        return new TokenGrant(accessToken, expiresIn, refreshToken, sessionId);
    }

    private async Task<byte[]> PostAsync(string path, IReadOnlyList<(string, string)> form, CancellationToken cancellation)
    {
        var url = Server.Url(path);
        // OAuth2's fixed form type for both code and refresh grants (RFC 6749).
        var request = new HttpRequest(HttpMethod.Post, url)
        {
            Headers = { ["Accept"] = "application/json" },
            ContentType = "application/x-www-form-urlencoded",
            Body = Encoding.UTF8.GetBytes(FormEncoded(form)),
        };
        HttpResponseHead head;
        byte[] body;
        try
        {
            (head, body) = await transport.SendAsync(request, cancellation).ConfigureAwait(false);
        }
        catch (TransportException transportFailure)
        {
            // The transport's failure detail and exception are kept on the sign-in error.
            throw new SignInException(SignInFailure.Connection, null, null, transportFailure.Failure, transportFailure);
        }
        if (!head.IsSuccess)
        {
            var error = ServerError.Parse(head.Status, body);
            // Without a server error code, the status stands in, e.g. 503 gives "http_503".
            throw new SignInException(SignInFailure.Rejected, error.Code ?? "http_" + head.Status, error.Message);
        }
        return body;
    }

    /// <summary>Form encoding as application/x-www-form-urlencoded.</summary>
    internal static string FormEncoded(IEnumerable<(string Key, string Value)> form)
        => string.Join("&", form.Select(pair => Encode(pair.Key) + "=" + Encode(pair.Value)));

    private static string Encode(string text)
    {
        var builder = new StringBuilder();
        foreach (var encodedByte in Encoding.UTF8.GetBytes(text))
        {
            // Each UTF-8 byte is handled separately. Only RFC 3986 unreserved characters pass
            // through, so a space becomes "%20", not "+", and "é" becomes "%C3%A9". Bytes of 0x80
            // and above never match the ASCII set.
            if ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~".Contains((char)encodedByte))
                builder.Append((char)encodedByte);
            else
                builder.Append('%').Append(encodedByte.ToString("X2", CultureInfo.InvariantCulture));
        }
        return builder.ToString();
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        // Decoded from percent-encoding, so an encoded state or code is still compared as the
        // real value. The first occurrence of a repeated name is kept.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            // "+" becomes a space before unescaping, so a literal plus in a state or code must
            // arrive as "%2B".
            var name = Uri.UnescapeDataString((equals < 0 ? pair : pair[..equals]).Replace('+', ' '));
            var value = equals < 0 ? "" : Uri.UnescapeDataString(pair[(equals + 1)..].Replace('+', ' '));
            result.TryAdd(name, value);
        }
        return result;
    }
}
