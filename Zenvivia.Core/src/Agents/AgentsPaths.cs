using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Agents;

internal static class AgentsPaths
{
    /// <summary>A catalogue name as a path segment; an empty name, a name with a slash
    /// and the dot segments are rejected.</summary>
    public static string Segment(string id)
    {
        // The name is returned unencoded, so a slash or dot segment would change the path
        // addressed.
        if (id.Length == 0 || id.Contains('/') || id is "." or "..") throw new InvalidIdentifierException();
        return id;
    }

    /// <summary>A JSON array parsed item by item; items the parser drops are skipped.</summary>
    public static IReadOnlyList<T> List<T>(JsonNode json, Func<JsonNode, T> parse) where T : class
    {
        if (json is not JsonArray array) throw ApiException.Malformed();
        // A null from the parser drops that item, while a non-array body fails.
        return [.. array.Select(parse).OfType<T>()];
    }

    /// <summary>The failure every body-read caller would otherwise repeat for a null
    /// parse: a body that violates the contract is a broken service, not no result.</summary>
    public static T Parsed<T>(T? value) where T : class => value ?? throw ApiException.Malformed();
}
