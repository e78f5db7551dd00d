using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Projects;

/// <summary>
/// One node from <c>GET /knowledge/tree</c>: a folder or a collection, linked to its parent folder
/// by id.
/// </summary>
/// <param name="Id">The collection's id.</param>
/// <param name="ParentId">The parent folder's id, null at the top level.</param>
/// <param name="IsFolder">Whether this is a folder rather than a collection.</param>
public sealed record KnowledgeCollection(string Id, string Name, string? ParentId = null, bool IsFolder = false)
{
    /// <summary>JSON decoding: null for a body without the id.</summary>
    public static KnowledgeCollection? FromJson(JsonNode? json)
    {
        // Without an id a node can't be linked as a parent, so it decodes to null.
        if (JsonReading.NonBlank(Json.At(json, "id")) is not { } id) return null;
        // Only the exact kind "folder" makes a folder; any other or missing kind reads as a
        // collection.
        return new(
            id,
            Json.Str(Json.At(json, "name")) ?? "",
            JsonReading.NonBlank(Json.At(json, "parent_id")),
            Json.Str(Json.At(json, "kind")) == "folder");
    }
}
