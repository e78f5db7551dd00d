using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace Zenvivia.Core;

/// <summary>A request to the server's API: a method and a path below the server's origin.</summary>
public sealed record ApiRequest(HttpMethod Method, string Path)
{
    public IReadOnlyList<KeyValuePair<string, string>> Query { get; init; } = [];
    public byte[]? Body { get; init; }
    public string? ContentType { get; init; }
    /// <summary>How long the whole exchange may take; <see langword="null"/> keeps the transport's own limit.</summary>
    public TimeSpan? Timeout { get; init; }

    public static ApiRequest Get(string path, params KeyValuePair<string, string>[] query) => new(HttpMethod.Get, path) { Query = query };

    public static ApiRequest Delete(string path) => new(HttpMethod.Delete, path);

    /// <summary>A request whose body, when there is one, is this JSON.</summary>
    public static ApiRequest Json(HttpMethod method, string path, JsonNode? body = null) => new(method, path)
    {
        Body = body is null ? null : Encoding.UTF8.GetBytes(body.ToJsonString()),
        ContentType = body is null ? null : "application/json",
    };
}
