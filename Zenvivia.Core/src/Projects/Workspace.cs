using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Projects;

/// <summary>
/// A clone of a Git repository that tasks run against (<c>GET /v1/workspaces</c>) — where the work happens,
/// as opposed to where it is discussed.
/// </summary>
/// <param name="Id">The workspace's id.</param>
/// <param name="Name">The name the workspace is shown under.</param>
public sealed record Workspace(string Id, string Name)
{
    /// <summary>The isolated runner a task runs in unless a workspace names another.</summary>
    public const string DefaultRunnerId = "default";

    /// <summary>
    /// Both lists start empty, so a workspace built without them reads as an empty list rather than
    /// null.
    /// </summary>
    private readonly ValueList<string> toolsets = [];
    private readonly ValueList<string> skillIds = [];

    /// <summary>The project the workspace's chat belongs to, when there is one.</summary>
    public string? ProjectId { get; init; }

    /// <summary>What the workspace is for.</summary>
    public string Description { get; init; } = "";

    /// <summary>The repository cloned into it.</summary>
    public string RepoUrl { get; init; } = "";

    /// <summary>The branch checked out.</summary>
    public string RepoBranch { get; init; } = "";

    /// <summary>Where the workspace lives — <c>sandbox</c> unless it says otherwise.</summary>
    public string Runtime { get; init; } = "sandbox";

    /// <summary>The isolated runner backing it, when it names one.</summary>
    public string? RunnerId { get; init; }

    /// <summary>What the workspace's agent should and should not do.</summary>
    public string Instructions { get; init; } = "";

    /// <summary>The toolsets its agent is limited to.</summary>
    public IReadOnlyList<string> Toolsets
    {
        get => toolsets;
        // The field always holds a ValueList rather than the caller's list, and record equality
        // compares this field.
        init => toolsets = ValueList.From(value);
    }

    /// <summary>The skills at work in it.</summary>
    public IReadOnlyList<string> SkillIds
    {
        get => skillIds;
        init => skillIds = ValueList.From(value);
    }

    /// <summary>How far setup has got — <c>ready</c> unless it says otherwise.</summary>
    public string Status { get; init; } = "ready";

    /// <summary>Why setup failed, when it did.</summary>
    public string? LastError { get; init; }

    /// <summary>The disk the clone takes, in bytes.</summary>
    public long DiskBytes { get; init; }

    /// <summary>When any of it last moved.</summary>
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UnixEpoch;

    /// <summary>Whether it is backed by an isolated runner rather than living inside the runtime.</summary>
    public bool IsSandbox => Runtime == "sandbox";

    /// <summary>The isolated runner that owns it.</summary>
    public string EffectiveRunnerId => RunnerId ?? DefaultRunnerId;

    /// <summary>Builds one from its JSON, or returns <c>null</c> when it carries no id.</summary>
    public static Workspace? FromJson(JsonNode? json)
    {
        // A blank id counts as missing. A workspace without one cannot be built, so null is
        // returned instead.
        if (JsonReading.NonBlank(Json.At(json, "id")) is not { } id)
        {
            return null;
        }

        // The name goes through Str, not NonBlank, so an empty name is kept as it is and only a
        // missing one becomes "".
        return new Workspace(id, Json.Str(Json.At(json, "name")) ?? "")
        {
            // NonBlank turns blank strings into null, so the optional fields need only null
            // checks. Runtime and Status fall back to the same values as their initializers, so a
            // blank runtime still reads as sandbox. UpdatedAt uses updated_at, then created_at,
            // then the Unix epoch.
            ProjectId = JsonReading.NonBlank(Json.At(json, "project_id")),
            Description = Json.Str(Json.At(json, "description")) ?? "",
            RepoUrl = Json.Str(Json.At(json, "repo_url")) ?? "",
            RepoBranch = Json.Str(Json.At(json, "repo_branch")) ?? "",
            Runtime = JsonReading.NonBlank(Json.At(json, "runtime")) ?? "sandbox",
            RunnerId = JsonReading.NonBlank(Json.At(json, "runner_id")),
            Instructions = Json.Str(Json.At(json, "instructions")) ?? "",
            Toolsets = JsonReading.Strings(Json.At(json, "toolsets")) ?? [],
            SkillIds = JsonReading.Strings(Json.At(json, "skill_ids")) ?? [],
            Status = JsonReading.NonBlank(Json.At(json, "status")) ?? "ready",
            LastError = JsonReading.NonBlank(Json.At(json, "last_error")),
            DiskBytes = Json.Int(Json.At(json, "disk_bytes")) ?? 0L,
            UpdatedAt = JsonReading.EpochSeconds(Json.At(json, "updated_at"))
                ?? JsonReading.EpochSeconds(Json.At(json, "created_at"))
                ?? DateTimeOffset.UnixEpoch,
        };
    }
}
