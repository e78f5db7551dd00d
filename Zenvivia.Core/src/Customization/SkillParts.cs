using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

/// <summary>A folder the skills catalog arranges skills under; a team folder carries its team.</summary>
public sealed record SkillFolder(string Id, string Name, string? TeamId = null)
{
    public static SkillFolder? FromJson(JsonNode? json) =>
        JsonSupport.Identifier(Json.At(json, "id")) is { } id
            ? new(id, Json.Str(Json.At(json, "name")) ?? id, JsonSupport.Identifier(Json.At(json, "team_id")))
            : null;
}

/// <summary>A skill that ships with the product: addressed by its name.</summary>
public sealed record BuiltinSkill(string Name, string Description)
{
    public static BuiltinSkill? FromJson(JsonNode? json) =>
        JsonSupport.NonBlank(Json.At(json, "name")) is { } name ? new(name, Json.Str(Json.At(json, "description")) ?? "") : null;
}

/// <summary>A skill as the editor reads it: the SKILL.md source and the paths of every file in its folder.</summary>
public sealed record SkillContent(string Id, string Name)
{
    public string DisplayName { get; init; } = "";
    public string Description { get; init; } = "";
    public string? RawMarkdown { get; init; }
    public IReadOnlyList<string> Files { get; init; } = [];
    public bool HasScripts { get; init; }

    public static SkillContent? FromJson(JsonNode? json) =>
        JsonSupport.Identifier(Json.At(json, "id")) is { } id
            ? new(id, Json.Str(Json.At(json, "name")) ?? "")
            {
                DisplayName = Json.Str(Json.At(json, "display_name")) ?? "",
                Description = Json.Str(Json.At(json, "description")) ?? "",
                RawMarkdown = Json.Str(Json.At(json, "raw_markdown")),
                Files = Json.Arr(Json.At(json, "files")).Select(Json.Str).OfType<string>().ToValueList(),
                HasScripts = Json.Bool(Json.At(json, "has_scripts")) ?? false,
            }
            : null;
}

/// <summary>One entry of a skill's file tree: a file, or a folder with its children.</summary>
public sealed record SkillFileNode(string Name, string Path, bool IsFile, IReadOnlyList<SkillFileNode> Children)
{
    /// <summary>Builds the tree from "a/b/c.md" paths: folders before files, each in ordinal name order.</summary>
    public static IReadOnlyList<SkillFileNode> Tree(IReadOnlyList<string> paths) => Level("", paths
        .Select(path => path.Trim('/'))
        .Where(path => path.Length > 0)
        .Distinct(StringComparer.Ordinal)
        .ToList());

    private static IReadOnlyList<SkillFileNode> Level(string prefix, IReadOnlyList<string> paths) =>
    [
        .. paths.Where(path => path.Contains('/'))
            .GroupBy(path => path[..path.IndexOf('/')], StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => new SkillFileNode(group.Key, prefix + group.Key, false,
                Level(prefix + group.Key + "/", [.. group.Select(path => path[(group.Key.Length + 1)..])]))),
        .. paths.Where(path => !path.Contains('/'))
            .Order(StringComparer.Ordinal)
            .Select(name => new SkillFileNode(name, prefix + name, true, [])),
    ];
}

/// <summary>Workflows that use a skill, as a refused delete reports them; <see cref="Hidden"/>
/// counts those the viewer cannot see.</summary>
public sealed record SkillDependents(IReadOnlyList<SkillDependent> Workflows, int Hidden)
{
    /// <summary>The dependents a 409 <c>skill_has_dependents</c> carries in its detail; null for any other error.</summary>
    public static SkillDependents? FromError(Exception error)
    {
        if (error.ServerError() is not { Status: 409 } || error.ServerDetail() is not { } detail
            || Json.Str(Json.At(detail, "code")) != "skill_has_dependents") return null;
        return new(
            Json.Arr(Json.At(detail, "workflows"))
                .Select(item => JsonSupport.Identifier(Json.At(item, "id")) is { } id ? new SkillDependent(id, Json.Str(Json.At(item, "name")) ?? id) : null)
                .OfType<SkillDependent>().ToValueList(),
            (int)(Json.Int(Json.At(detail, "hidden")) ?? 0));
    }
}

public sealed record SkillDependent(string Id, string Name);

/// <summary>A skill picked to be added to the chat's request.</summary>
public sealed record SkillChoice(string Id, string Name, string Title, string Description);
