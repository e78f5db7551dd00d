/*
 * Decodes project-related JSON payloads into immutable records and encodes partial project updates
 * back to a JSON body. Each FromJson takes a possibly null node, reads fields through the Json and
 * JsonReading helpers, and returns null when a required field is absent. Decoders that read arrays
 * drop entries that fail to decode rather than failing the whole payload. The one exception is
 * AccessGrant.List, which throws when its array is missing. AccessLabels supplies display labels
 * and raw wire values for the access enums that AccessGrant uses.
 */
using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Projects;

/// <summary>A project with its files, knowledge, owner and the caller's access level.</summary>
public sealed record ProjectDetail(Project Project)
{
    /// <summary>
    /// The list fields are assigned only through the init accessors below, which pass any supplied
    /// list through ValueList.From.
    /// </summary>
    private readonly ValueList<ProjectFile> files = ValueList.Create<ProjectFile>();
    private readonly ValueList<ProjectKnowledge> knowledge = ValueList.Create<ProjectKnowledge>();

    public IReadOnlyList<ProjectFile> Files
    {
        get => files;
        init => files = ValueList.From(value);
    }

    public IReadOnlyList<ProjectKnowledge> Knowledge
    {
        get => knowledge;
        init => knowledge = ValueList.From(value);
    }

    public ProjectAccessLevel AccessLevel { get; init; }

    public ProjectOwner? Owner { get; init; }

    public static ProjectDetail? FromJson(JsonNode? json)
    {
        // The project is the only required part: without it the whole detail is rejected.
        var project = Project.FromJson(Json.At(json, "project"));
        if (project is null) return null;
        return new ProjectDetail(project)
        {
            Files = Json.Arr(Json.At(json, "files")).Select(ProjectFile.FromJson).OfType<ProjectFile>().ToList(),
            Knowledge = Json.Arr(Json.At(json, "knowledge")).Select(ProjectKnowledge.FromJson).OfType<ProjectKnowledge>().ToList(),
            AccessLevel = ProjectAccess.LevelFromJson(Json.At(json, "access_level")),
            Owner = ProjectOwner.FromJson(Json.At(json, "owner")),
        };
    }
}

/// <summary>Partial update: absent fields are left untouched.</summary>
public sealed record ProjectPatch
{
    /// <summary>
    /// The backing field keeps the list as a ValueList, so the record equality behind IsEmpty
    /// compares this field as a ValueList.
    /// </summary>
    private readonly ValueList<string>? knowledgeIds;

    public string? Name { get; init; }
    public string? Description { get; init; }
    public string? Instructions { get; init; }
    public bool? UsesMemory { get; init; }

    public IReadOnlyList<string>? KnowledgeIds
    {
        get => knowledgeIds;
        init => knowledgeIds = ValueList.From(value);
    }

    public bool? WebSearch { get; init; }

    /// <summary>
    /// A patch counts as empty when record equality finds it equal to a default instance, with
    /// every property unset.
    /// </summary>
    public bool IsEmpty => this == new ProjectPatch();

    /// <summary>True when the name, description or instructions change.</summary>
    public bool ChangesText => Name is not null || Description is not null || Instructions is not null;

    /// <summary>Wire body for a partial update: only fields the caller actually set.</summary>
    public JsonObject ToJson()
    {
        var body = new JsonObject();
        if (Name is not null) body["name"] = Name;
        if (Description is not null) body["description"] = Description;
        if (Instructions is not null) body["instructions"] = Instructions;
        // The pattern matches any non-null value, so an explicit false is still sent. Only an
        // unset (null) flag is left out.
        if (UsesMemory is { } memory) body["use_memory"] = memory;
        // Only null is checked here, so an empty list is still written as an empty array.
        if (KnowledgeIds is not null) body["knowledge_ids"] = ProjectsJson.Strings(KnowledgeIds);
        if (WebSearch is { } search) body["web_search"] = search;
        return body;
    }
}

/// <summary>A chat listed under a project or a workspace.</summary>
public sealed record ProjectChat(string Id, string Title)
{
    public bool IsPinned { get; init; }

    /// <summary>Last update time, falling back to the creation time.</summary>
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UnixEpoch;

    /// <summary>Whose chat this is.</summary>
    public string? UserName { get; init; }

    public bool IsReadOnly { get; init; }

    public string? ProjectId { get; init; }

    public string? WorkspaceId { get; init; }

    public static ProjectChat? FromJson(JsonNode? json)
    {
        var id = JsonReading.NonBlank(Json.At(json, "id"));
        if (id is null) return null;
        // A missing or blank title becomes a fixed default title, while a missing id rejects the
        // whole chat.
        return new ProjectChat(id, JsonReading.NonBlank(Json.At(json, "title")) ?? "Новый чат")
        {
            // The time falls back in order: updated_at, then created_at, then the Unix epoch when
            // neither decodes.
            IsPinned = Json.Bool(Json.At(json, "pinned")) ?? false,
            UpdatedAt = JsonReading.EpochSeconds(Json.At(json, "updated_at"))
                        ?? JsonReading.EpochSeconds(Json.At(json, "created_at"))
                        ?? DateTimeOffset.UnixEpoch,
            UserName = JsonReading.NonBlank(Json.At(json, "user_name")),
            IsReadOnly = Json.Bool(Json.At(json, "read_only")) ?? false,
            ProjectId = JsonReading.NonBlank(Json.At(json, "project_id")),
            WorkspaceId = JsonReading.NonBlank(Json.At(json, "workspace_id")),
        };
    }
}

public static class AccessLabels
{
    /// <summary>
    /// The default arm catches every subject type other than User and Company, so any type added
    /// later also gets the third label.
    /// </summary>
    public static string Label(this AccessSubjectType type) => type switch
    {
        AccessSubjectType.User => "Пользователь",
        AccessSubjectType.Company => "Команда",
        _ => "на всю компанию (устарело)",
    };

    /// <summary>
    /// Any level other than Reader, including ones added later, shows the second label.
    /// </summary>
    public static string Label(this AccessGrantLevel level) => level switch
    {
        AccessGrantLevel.Reader => "Читатель",
        _ => "Редактор",
    };

    public static string RawValue(this AccessSubjectType type) => RawValues.RawValue(type);

    public static string RawValue(this AccessGrantLevel level) => RawValues.RawValue(level);

    /// <summary>
    /// The levels are listed in the order Reader then Editor, which is the order callers get when
    /// they enumerate them.
    /// </summary>
    public static IReadOnlyList<AccessGrantLevel> AllLevels { get; } =
        [AccessGrantLevel.Reader, AccessGrantLevel.Editor];
}

/// <summary>Who can see a project and with what level.</summary>
public sealed record AccessGrant(AccessSubjectType SubjectType, string SubjectId, string Label, AccessGrantLevel Level)
{
    /// <summary>Targets are keyed by type AND id, and users and teams are named independently — the bare id would collide.</summary>
    public string Id => $"{SubjectType.RawValue()}:{SubjectId}";

    public static AccessGrant? FromJson(JsonNode? json)
    {
        // All three of subject type, subject id and level are required. If any of them fails to
        // parse, the grant is dropped.
        if (RawValues.Parse<AccessSubjectType>(Json.Str(Json.At(json, "subject_type"))) is not { } type) return null;
        if (JsonReading.NonBlank(Json.At(json, "subject_id")) is not { } subjectId) return null;
        if (RawValues.Parse<AccessGrantLevel>(Json.Str(Json.At(json, "level"))) is not { } level) return null;
        // A missing label falls back to the subject id, so a grant always has something to
        // display.
        return new AccessGrant(type, subjectId, JsonReading.NonBlank(Json.At(json, "label")) ?? subjectId, level);
    }

    /// <summary>Throws the malformed sentinel when the grants array is missing; entries that fail to decode are skipped.</summary>
    public static IReadOnlyList<AccessGrant> List(JsonNode? json)
    {
        // The array is read from the "grants" key of the given node, not from the node itself.
        if (Json.At(json, "grants") is not JsonArray arr) throw ApiException.Malformed();
        // A grant for user "7" and a grant for team "7" both survive here, and Id keeps them apart
        // by prefixing each with its raw subject type.
        return [.. arr.Select(FromJson).OfType<AccessGrant>()];
    }
}
