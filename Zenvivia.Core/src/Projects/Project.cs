/*
 * Turns server JSON objects into immutable project records and answers permission questions about
 * a user's access level. Each FromJson parser returns null unless the object has a non-blank "id".
 * Missing text fields become empty strings, and missing flags become true. ProjectSummary.FromJson
 * runs Project.FromJson on the same object, then adds counts, access level and owner read from
 * that object. ProjectAccess turns a level into the Russian captions and edit, share and delete
 * checks used for shared projects.
 */
using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Projects;

/// <summary>Server-side project ("folder") containing chats, memory, knowledge and instructions.</summary>
public sealed record Project(string Id, string Name)
{
    /// <summary>
    /// Backing store for KnowledgeIds, kept in the order the server sent.
    /// </summary>
    private readonly ValueList<string> knowledgeIds = [];

    public string Description { get; init; } = "";
    public string Instructions { get; init; } = "";
    public bool UsesMemory { get; init; } = true;

    /// <summary>IDs of knowledge sets attached to this project, preserving server order.</summary>
    public IReadOnlyList<string> KnowledgeIds
    {
        get => knowledgeIds;
        // Every list given here, including the one from a patch in Applying, is turned into a
        // ValueList by ValueList.From rather than stored as given.
        init => knowledgeIds = ValueList.From(value);
    }

    public bool WebSearch { get; init; } = true;
    /// <summary>
    /// The Unix epoch stands in when the server sent neither "updated_at" nor "created_at".
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UnixEpoch;

    public static Project? FromJson(JsonNode? json)
    {
        // A missing, non-text or blank "id" makes the whole object unusable, so the result is null
        // rather than a project with an empty key.
        if (JsonReading.NonBlank(Json.At(json, "id")) is not { } id) return null;
        // Name may still be empty here, because only the id is required.
        return new Project(id, Json.Str(Json.At(json, "name")) ?? "")
        {
            Description = Json.Str(Json.At(json, "description")) ?? "",
            Instructions = Json.Str(Json.At(json, "instructions")) ?? "",
            UsesMemory = Json.Bool(Json.At(json, "use_memory")) ?? true,
            KnowledgeIds = JsonReading.Strings(Json.At(json, "knowledge_ids")) ?? [],
            WebSearch = Json.Bool(Json.At(json, "web_search")) ?? true,
            UpdatedAt = JsonReading.EpochSeconds(Json.At(json, "updated_at"))
                ?? JsonReading.EpochSeconds(Json.At(json, "created_at"))
                ?? DateTimeOffset.UnixEpoch,
        };
    }

    /// <summary>Returns a copy whose non-null fields from <paramref name="patch"/> replace this one.</summary>
    public Project Applying(ProjectPatch patch) => this with
    {
        Name = patch.Name ?? Name,
        Description = patch.Description ?? Description,
        Instructions = patch.Instructions ?? Instructions,
        UsesMemory = patch.UsesMemory ?? UsesMemory,
        KnowledgeIds = patch.KnowledgeIds ?? KnowledgeIds,
        WebSearch = patch.WebSearch ?? WebSearch,
    };
}

/// <summary>
/// Rules for project access levels: parsing them from JSON, turning them into captions and checking
/// permissions.
/// </summary>
public static class ProjectAccess
{
    /// <summary>Unknown or missing levels parse to the default level.</summary>
    internal static ProjectAccessLevel LevelFromJson(JsonNode? json) => RawValues.Parse<ProjectAccessLevel>(Json.Str(json)) ?? default;

    /// <summary>
    /// Owner and Editor get their own captions, and every other value, Reader or unnamed, gets the
    /// reader caption.
    /// </summary>
    public static string Label(this ProjectAccessLevel level) => level switch
    {
        ProjectAccessLevel.Owner => "Владелец",
        ProjectAccessLevel.Editor => "Редактор",
        _ => "Читатель",
    };

    /// <summary>
    /// Only Reader is refused, so a value outside the named levels can still edit.
    /// </summary>
    public static bool CanEdit(this ProjectAccessLevel level) => level != ProjectAccessLevel.Reader;
    public static bool CanShare(this ProjectAccessLevel level) => level != ProjectAccessLevel.Reader;
    /// <summary>
    /// Deleting is stricter than editing and sharing, because only Owner passes.
    /// </summary>
    public static bool CanDelete(this ProjectAccessLevel level) => level == ProjectAccessLevel.Owner;

    /// <summary>Caption for a shared project in the sidebar: who owns it and the current
    /// user's role; null for the default access level.</summary>
    public static string? SharingLabel(ProjectAccessLevel level, ProjectOwner? owner) =>
        level == default ? null
        : (owner is null ? "" : $"Владелец: {owner.Name} · ") + level.Label();
}

/// <summary>Server-side project owner.</summary>
public sealed record ProjectOwner(string Id, string Name, string? Email = null)
{
    /// <summary>
    /// Uses the same id rule as Project.FromJson, so a shared project whose owner object has no id
    /// ends up with a null Owner.
    /// </summary>
    public static ProjectOwner? FromJson(JsonNode? json)
    {
        if (JsonReading.NonBlank(Json.At(json, "id")) is not { } id) return null;
        // A blank email stays null, while a missing name becomes an empty string.
        return new ProjectOwner(id, Json.Str(Json.At(json, "name")) ?? "", JsonReading.NonBlank(Json.At(json, "email")));
    }
}

/// <summary>A project as it appears in lists, with owner/access metadata when shared.</summary>
public sealed record ProjectSummary(Project Project)
{
    /// <summary>
    /// Forwards to the wrapped project, so the summary and the project share one key.
    /// </summary>
    public string Id => Project.Id;
    public int ChatCount { get; init; }
    public int FileCount { get; init; }
    public ProjectAccessLevel AccessLevel { get; init; }
    public ProjectOwner? Owner { get; init; }

    public static ProjectSummary? FromJson(JsonNode? json)
    {
        // Reads the project fields from this same node, so a summary without a usable id is
        // dropped completely.
        if (Project.FromJson(json) is not { } project) return null;
        // Missing counts become 0, and an unknown access level becomes the default level.
        return new ProjectSummary(project)
        {
            ChatCount = (int)(Json.Int(Json.At(json, "chat_count")) ?? 0),
            FileCount = (int)(Json.Int(Json.At(json, "file_count")) ?? 0),
            AccessLevel = ProjectAccess.LevelFromJson(Json.At(json, "access_level")),
            Owner = ProjectOwner.FromJson(Json.At(json, "owner")),
        };
    }
}

/// <summary>A file uploaded to a project (summary listing).</summary>
public sealed record ProjectFile(string Id, string Filename, long? Size = null, DateTimeOffset? CreatedAt = null)
{
    public static ProjectFile? FromJson(JsonNode? json)
    {
        if (JsonReading.NonBlank(Json.At(json, "id")) is not { } id) return null;
        // Size and CreatedAt stay null when absent, so "unknown" can be told apart from zero.
        return new ProjectFile(
            id,
            Json.Str(Json.At(json, "filename")) ?? "",
            Json.Int(Json.At(json, "size")),
            JsonReading.EpochSeconds(Json.At(json, "created_at")));
    }
}

/// <summary>A knowledge set attached to a project.</summary>
public sealed record ProjectKnowledge(string Id, string Name, string Description = "", int FileCount = 0)
{
    public static ProjectKnowledge? FromJson(JsonNode? json)
    {
        if (JsonReading.NonBlank(Json.At(json, "id")) is not { } id) return null;
        // A missing "file_count" becomes 0, and a missing name or description becomes an empty
        // string.
        return new ProjectKnowledge(
            id,
            Json.Str(Json.At(json, "name")) ?? "",
            Json.Str(Json.At(json, "description")) ?? "",
            (int)(Json.Int(Json.At(json, "file_count")) ?? 0));
    }
}
