using System.Globalization;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Projects;

/// <summary>
/// One published port of a project container.
/// </summary>
public sealed record ServicePort(int Published, int Target, string Proto = "tcp", string Url = "")
{
    /// <summary>
    /// Invariant culture keeps the key stable, e.g. "8080-80-tcp".
    /// </summary>
    public string Id => string.Create(CultureInfo.InvariantCulture, $"{Published}-{Target}-{Proto}");

    public static ServicePort? FromJson(JsonNode? json)
    {
        // A port without a numeric "published" is dropped from the service's list.
        if (Json.Int(Json.At(json, "published")) is not { } published)
        {
            return null;
        }
        return new(
            (int)published,
            (int)(Json.Int(Json.At(json, "target")) ?? published),
            Json.Str(Json.At(json, "protocol")) ?? "tcp",
            Json.Str(Json.At(json, "url")) ?? "");
    }

    /// <summary>
    /// The <see cref="Url"/> as an http(s) link, or null for udp or anything
    /// that is not a web address.
    /// </summary>
    public Uri? WebUrl => Proto != "udp"
        && Uri.TryCreate(Url, UriKind.Absolute, out var absoluteUri)
        && (absoluteUri.Scheme == Uri.UriSchemeHttp || absoluteUri.Scheme == Uri.UriSchemeHttps)
        ? absoluteUri
        : null;
}
