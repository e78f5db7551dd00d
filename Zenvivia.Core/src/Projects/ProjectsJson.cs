using System.Text.Json.Nodes;

namespace Zenvivia.Core.Projects;

/// <summary>Provider-local JSON construction for bodies the rest of the program builds nowhere else.</summary>
static class ProjectsJson
{
    /// <summary>An array of JSON strings — ids the server reads as a list.</summary>
    public static JsonArray Strings(IEnumerable<string> values) => [.. values];
}
