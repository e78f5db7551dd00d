/*
 * Turns one entry of a diff listing into a record keyed by its path. Entries with a missing or
 * blank path are skipped, and a missing status becomes empty.
 */
using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Projects;

/// <summary>
/// One changed path from <c>GET /projects/{id}/diff?stat=true</c>.
/// </summary>
public sealed record DiffFile(string Path, string Status)
{
    public string Id => Path;

    public static DiffFile? FromJson(JsonNode? json)
    {
        var path = JsonReading.NonBlank(Json.At(json, "path"));
        if (path is null)
        {
            return null;
        }
        return new(path, Json.Str(Json.At(json, "status")) ?? "");
    }
}
