namespace Zenvivia.Core;

/// <summary>
/// The origin of the one server this client talks to: https, or plain http for this computer only.
/// </summary>
public sealed record ServerAddress
{
    private ServerAddress(Uri origin) => Origin = origin;

    /// <summary>The service's own server, used when nothing else is chosen.</summary>
    public static ServerAddress Production { get; } = new(new Uri("https://app.zenvivia.example/"));

    /// <summary>Scheme, host and port, with a trailing slash and nothing else.</summary>
    public Uri Origin { get; }

    /// <summary>
    /// Reads what a person typed: a bare host means https; http is taken only for localhost and
    /// loopback addresses; a path, query, user info or fragment makes the text no address.
    /// </summary>
    public static ServerAddress? FromUserInput(string? text)
    {
        var trimmed = text?.Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(trimmed)) return null;
        if (!trimmed.Contains("://", StringComparison.Ordinal)) trimmed = "https://" + trimmed;
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || uri.Host.Length == 0) return null;
        if (uri.AbsolutePath != "/" || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.UserInfo.Length > 0) return null;
        var secure = uri.Scheme == Uri.UriSchemeHttps;
        if (!secure && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)) return null;
        return new ServerAddress(new Uri(uri.GetLeftPart(UriPartial.Authority) + "/"));
    }

    /// <summary>An address on this server with the query values escaped.</summary>
    public Uri Url(string path, IEnumerable<KeyValuePair<string, string>>? query = null)
    {
        var pairs = (query ?? []).Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)).ToList();
        return new Uri(Origin, pairs.Count == 0 ? path : path + "?" + string.Join("&", pairs));
    }

    /// <summary>The same address over ws or wss.</summary>
    public Uri WebSocketUrl(string path) =>
        new UriBuilder(Url(path)) { Scheme = Origin.Scheme == Uri.UriSchemeHttps ? "wss" : "ws" }.Uri;

    public override string ToString() => Origin.GetLeftPart(UriPartial.Authority);
}
