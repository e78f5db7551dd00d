namespace Zenvivia.Core.Projects;

/// <summary>Reads a project's version-control changes.</summary>
public sealed record WorkspaceDiff
{
    /// <summary>
    /// Starts empty so Files is never null when an instance is built without setting it.
    /// </summary>
    private readonly Zenvivia.Core.Chat.ValueList<DiffFile> files = [];

    /// <summary>Whether the project directory is a version-control checkout at all.</summary>
    public bool HasGit { get; init; } = true;

    /// <summary>The files that changed (empty when the workspace is clean).</summary>
    public IReadOnlyList<DiffFile> Files
    {
        get => this.files;
        init => this.files = Zenvivia.Core.Chat.ValueList.From<DiffFile>(value);
    }

    /// <summary>The unified diff text across all changes.</summary>
    public string Diff { get; init; } = "";

    /// <summary>Reads a payload, throwing <see cref="ApiException"/> when it is malformed.</summary>
    public static WorkspaceDiff FromJson(System.Text.Json.Nodes.JsonNode json)
    {
        // Only a non-object payload is rejected. Inside an object, absent fields fall back to
        // defaults instead of throwing.
        if (json is not System.Text.Json.Nodes.JsonObject)
        {
            throw ApiException.Malformed();
        }

        // A missing "git" flag reads as false here, unlike the property default of true, which
        // applies only when an instance is built directly. File rows that DiffFile.FromJson maps
        // to null are dropped, and an absent diff becomes an empty string.
        return new WorkspaceDiff
        {
            HasGit = Json.Bool(Json.At(json, "git")) ?? false,
            Files = Json.Arr(Json.At(json, "files")).Select(DiffFile.FromJson).OfType<DiffFile>()
                .ToList(),
            Diff = Json.Str(Json.At(json, "diff")) ?? "",
        };
    }
}

/// <summary>The outcome of running a command inside a project.</summary>
public sealed record ExecResult
{
    /// <summary>The command's exit code (0 on success).</summary>
    public int ExitCode { get; init; }

    /// <summary>The captured standard output.</summary>
    public string Stdout { get; init; } = "";

    /// <summary>The captured standard error.</summary>
    public string Stderr { get; init; } = "";

    /// <summary>Whether the process was killed at its time limit.</summary>
    public bool TimedOut { get; init; }

    /// <summary>How long the command ran, in milliseconds.</summary>
    public int DurationMs { get; init; }

    /// <summary>Whether a capture limit was hit and the output clipped.</summary>
    public bool IsTruncated { get; init; }

    /// <summary>Reads a payload, throwing <see cref="ApiException"/> when the exit code is
    /// missing, so a partial reply cannot pose as a success.</summary>
    public static ExecResult FromJson(System.Text.Json.Nodes.JsonNode json) => new()
    {
        ExitCode = (int)(Json.Int(Json.At(json, "exit_code")) ?? throw ApiException.Malformed()),
        Stdout = Json.Str(Json.At(json, "stdout")) ?? "",
        Stderr = Json.Str(Json.At(json, "stderr")) ?? "",
        TimedOut = Json.Bool(Json.At(json, "timed_out")) ?? false,
        DurationMs = (int)(Json.Int(Json.At(json, "duration_ms")) ?? 0L),
        IsTruncated = Json.Bool(Json.At(json, "truncated")) ?? false,
    };
}

/// <summary>One directly activatable resource a project-scoped chat can enable: a <i>skill</i>
/// (knowledge/procedures) or a <i>toolset</i> (MCP tool server). The wire shape differs per
/// kind, so each adapter projects its own fields to a uniform row the surfaces edit.</summary>
/// <param name="Id">The activation key: the skill's <c>id</c> or the toolset's <c>name</c>.</param>
/// <param name="Name">The display name (a skill's <c>name</c>, a toolset's <c>title</c>).</param>
/// <param name="Description">What it offers, possibly empty.</param>
/// <param name="IsAvailable">False when the resource is currently unusable.</param>
public sealed record ResourceChoice(
    string Id,
    string Name,
    string Description = "",
    bool IsAvailable = true)
{
    /// <summary>Maps a <c>skills/list</c> row; <c>null</c> only without an identifier.</summary>
    public static ResourceChoice? FromSkill(System.Text.Json.Nodes.JsonNode json)
    {
        // A missing or blank id leaves the row with no activation key, so it maps to null for the
        // caller to drop.
        var id = Zenvivia.Core.Chat.JsonReading.NonBlank(Json.At(json, "id"));
        if (id is null)
        {
            return null;
        }

        // The display name falls back to the id. Availability keeps its default of true because no
        // status field is read from skill rows.
        return new ResourceChoice(
            id,
            Zenvivia.Core.Chat.JsonReading.NonBlank(Json.At(json, "name")) ?? id,
            Json.Str(Json.At(json, "description")) ?? "");
    }

    /// <summary>Maps a <c>toolsets/list</c> entry; <c>null</c> without a name.</summary>
    public static ResourceChoice? FromToolset(System.Text.Json.Nodes.JsonNode json)
    {
        // The toolset's name is its activation key, so a missing or blank name yields null.
        var name = Zenvivia.Core.Chat.JsonReading.NonBlank(Json.At(json, "name"));
        if (name is null)
        {
            return null;
        }

        // Only name, title and description are read. The row's "available" field is not consulted,
        // so IsAvailable stays true.
        return new ResourceChoice(
            name,
            Zenvivia.Core.Chat.JsonReading.NonBlank(Json.At(json, "title")) ?? name,
            Json.Str(Json.At(json, "description")) ?? "");
    }
}

/// <summary>A toolset (MCP server) offered by a project — its definition joined with live
/// runtime status — for the per-chat resource picker (fields per <c>toolsets/list</c>).</summary>
public sealed record ResourceToolset(string Name)
{
    /// <summary>
    /// Null until Title is set; the getter then falls back to Name.
    /// </summary>
    private readonly string? title;

    /// <summary>What the picker shows; falls back to the name.</summary>
    public string Title
    {
        // Setting Title to null also falls back, so the shown title is never null while Name is
        // set.
        get => this.title ?? this.Name;
        init => this.title = value;
    }

    /// <summary>What the toolset offers.</summary>
    public string Description { get; init; } = "";

    /// <summary>False when the runtime connection failed.</summary>
    public bool IsAvailable { get; init; } = true;

    /// <summary>Why it is unavailable, when runtime failed.</summary>
    public string? Error { get; init; }

    /// <summary>How many tools the live server advertises.</summary>
    public int ToolsCount { get; init; }

    /// <summary>The toolset's stable activation key (its name).</summary>
    public string Id => this.Name;

    /// <summary>Maps one <c>toolsets/list</c> row, <c>null</c> without a name.</summary>
    public static ResourceToolset? FromJson(System.Text.Json.Nodes.JsonNode json)
    {
        // Rows without a usable name cannot be activated and map to null.
        var name = Zenvivia.Core.Chat.JsonReading.NonBlank(Json.At(json, "name"));
        if (name is null)
        {
            return null;
        }

        // An absent "available" means usable, a blank error reads as null, and a missing
        // tools_count reads as 0.
        return new ResourceToolset(name)
        {
            Title = Zenvivia.Core.Chat.JsonReading.NonBlank(Json.At(json, "title")) ?? name,
            Description = Json.Str(Json.At(json, "description")) ?? "",
            IsAvailable = Json.Bool(Json.At(json, "available")) ?? true,
            Error = Zenvivia.Core.Chat.JsonReading.NonBlank(Json.At(json, "error")),
            ToolsCount = (int)(Json.Int(Json.At(json, "tools_count")) ?? 0L),
        };
    }
}

/// <summary>The resources visible to a chat in one project (fields per
/// <c>GET /api/v1/projects/{name}/resources</c>): the skills and toolsets it may enable.</summary>
public sealed record WorkspaceResources
{
    /// <summary>
    /// Both lists start empty, so the getters never return null for instances built without
    /// FromJson.
    /// </summary>
    private readonly Zenvivia.Core.Chat.ValueList<string> skills = [];
    private readonly Zenvivia.Core.Chat.ValueList<ResourceToolset> toolsets = [];

    /// <summary>The skill titles or names the workspace offers.</summary>
    public IReadOnlyList<string> Skills
    {
        get => this.skills;
        init => this.skills = Zenvivia.Core.Chat.ValueList.From<string>(value);
    }

    /// <summary>The toolsets available in the project.</summary>
    public IReadOnlyList<ResourceToolset> Toolsets
    {
        get => this.toolsets;
        init => this.toolsets = Zenvivia.Core.Chat.ValueList.From<ResourceToolset>(value);
    }

    /// <summary>True when no allowlist restricts the visible skills — all are visible.</summary>
    public bool AllSkills { get; init; } = true;

    /// <summary>True when no allowlist restricts the visible toolsets.</summary>
    public bool AllToolsets { get; init; } = true;

    /// <summary>Reads a payload, throwing <see cref="ApiException"/> when malformed.
    /// A skill is listed by its title, else its name; entries with neither are skipped.</summary>
    public static WorkspaceResources FromJson(System.Text.Json.Nodes.JsonNode json)
    {
        // A non-object payload throws. Absent allowlist flags read as true, matching the property
        // defaults.
        if (json is not System.Text.Json.Nodes.JsonObject)
        {
            throw ApiException.Malformed();
        }

        // For example, a skill row with a blank title and the name "lint" lists as "lint", and a
        // row with both blank is dropped.
        return new WorkspaceResources
        {
            Skills = Json.Arr(Json.At(json, "skills"))
                .Select(item =>
                    Zenvivia.Core.Chat.JsonReading.NonBlank(Json.At(item, "title"))
                    ?? Zenvivia.Core.Chat.JsonReading.NonBlank(Json.At(item, "name")))
                .OfType<string>().ToList(),
            Toolsets = Json.Arr(Json.At(json, "toolsets"))
                .Select(ResourceToolset.FromJson).OfType<ResourceToolset>().ToList(),
            AllSkills = Json.Bool(Json.At(json, "all_skills")) ?? true,
            AllToolsets = Json.Bool(Json.At(json, "all_toolsets")) ?? true,
        };
    }
}
