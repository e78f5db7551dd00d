using System.Globalization;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>The chat API's path-and-body plumbing.</summary>
internal static class ChatPaths
{
    /// <summary>An identifier's reuse as a path segment; refuses to carry a separator that moves it.</summary>
    public static string Segment(string id)
    {
        // A "/" would add path segments, and "." or ".." would be collapsed when the path is
        // resolved. Any of these would send the request to another resource.
        if (id.Length == 0 || id.Contains('/') || id is "." or "..")
        {
            throw new InvalidIdentifierException();
        }

        // Every other character is passed through unchanged.
        return id;
    }

    /// <summary>The <c>page</c> query entry, clamped to the server's one-based floor.</summary>
    public static KeyValuePair<string, string> Page(int number)
        => new("page", Math.Max(1, number).ToString(CultureInfo.InvariantCulture));

    /// <summary>A chat list's entries; a body that is not an array counts as not understood.</summary>
    public static IReadOnlyList<ChatInfo> ChatList(JsonNode? json)
        => json is not JsonArray array
            ? throw ApiException.Malformed()
            : [.. array.Select(ChatInfo.FromJson).OfType<ChatInfo>()];
}
