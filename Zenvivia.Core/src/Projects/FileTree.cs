using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Projects;

/// <summary>
/// One path in a project's tree — GET <c>/projects/{id}/tree</c>. An entry is
/// <c>path</c> / <c>type</c> / <c>size</c>, with <c>type</c> "file" or "dir".
/// </summary>
public sealed record TreeEntry(string Path, string Type = "file", long? Size = null)
{
    public string Id => Path;

    public bool IsDirectory => Type == "dir";

    public bool IsFile => Type == "file";

    public static TreeEntry? FromJson(JsonNode? json)
    {
        var path = JsonReading.NonBlank(Json.At(json, "path"));
        // Entries without a non-blank path are dropped from the tree rather than failing it.
        if (path is null)
        {
            return null;
        }
        // A missing type counts as a file. Any other value leaves both IsDirectory and IsFile
        // false.
        var type = Json.Str(Json.At(json, "type")) ?? "file";
        return new(path, type, Json.Int(Json.At(json, "size")));
    }
}

public sealed record FileTree
{
    private readonly ValueList<TreeEntry> entries = [];

    public FileTree()
    {
    }

    public FileTree(IEnumerable<TreeEntry> entries, bool isTruncated = false)
    {
        Entries = [.. entries];
        IsTruncated = isTruncated;
    }

    public IReadOnlyList<TreeEntry> Entries
    {
        get => entries;
        init => entries = ValueList.From(value);
    }

    /// <summary>True when the gateway capped the listing of a large tree.</summary>
    public bool IsTruncated { get; init; }

    public static FileTree FromJson(JsonNode? json)
    {
        // Only a missing or non-list "entries" is malformed. An empty array is an empty tree.
        if (Json.At(json, "entries") is not JsonArray entriesJson)
        {
            throw ApiException.Malformed();
        }
        // Truncation is set only by a literal true. A missing, null or false "truncated" all read
        // as not truncated.
        return new()
        {
            Entries = entriesJson.Select(TreeEntry.FromJson).OfType<TreeEntry>().ToArray(),
            IsTruncated = Json.Bool(Json.At(json, "truncated")) == true,
        };
    }
}
