using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

/// <summary>A skill — a folder of instructions plus optional scripts and references — as the
/// skills catalog lists it and the editor reads it back. A failed parse is `null` rather than an
/// empty id: a row with no usable id belongs to no folder and cannot be addressed at all.</summary>
public sealed record Skill(string Id, string Name)
{
    /// <summary>Friendly name shown in the catalog; may be empty, in which case <see cref="Title"/>
    /// falls back to the technical <see cref="Name"/>.</summary>
    public string DisplayName { get; init; } = "";

    /// <summary>Free-text "when to use" hint for the library UI.</summary>
    public string Description { get; init; } = "";

    /// <summary>`true` when the skill ships a `scripts/` folder.</summary>
    public bool HasScripts { get; init; }

    /// <summary>`false` keeps the skill in the library but drops it from agent prompts.</summary>
    public bool IsEnabled { get; init; } = true;

    /// <summary>Install state — `installed` when usable, `error` when the service could not
    /// ingest the skill.</summary>
    public string Status { get; init; } = "installed";

    /// <summary>Human-readable detail behind a non-`installed` <see cref="Status"/>.</summary>
    public string StatusDetail { get; init; } = "";

    /// <summary>Audit timestamp; null when the service omitted it.</summary>
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>Audit timestamp; null when the service omitted it.</summary>
    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>The owner's id; null when the service omitted it.</summary>
    public string? OwnerId { get; init; }

    /// <summary>Owner display name, null for a service account that has none.</summary>
    public string? OwnerName { get; init; }

    /// <summary>The viewer's effective level, `null` when the service omitted or sent an unknown
    /// value — the catalog treats an unknown level conservatively (shared, read-only) rather
    /// than guessing.</summary>
    public AccessLevel? AccessLevel { get; init; }

    /// <summary>The folder the row renders under; null when the skill sits in no folder.</summary>
    public string? FolderId { get; init; }

    /// <summary>Parses one skill row. `null` when the row carries no id: an id-less skill cannot
    /// be deleted, drag-moved, or filtered by folder.</summary>
    public static Skill? FromJson(JsonNode? json)
    {
        // A row without an id gives null and is never kept with an empty id, since nothing could
        // address it.
        var id = JsonSupport.Identifier(Json.At(json, "id"));
        return id == null ? null : new(id, Json.Str(Json.At(json, "name")) ?? "")
        {
            // Missing text fields become empty strings and a missing status becomes installed, so
            // Title, IsFailed and IsUsable always have a value to test.
            DisplayName = Json.Str(Json.At(json, "display_name")) ?? "",
            Description = Json.Str(Json.At(json, "description")) ?? "",
            HasScripts = Json.Bool(Json.At(json, "has_scripts")) ?? false,
            IsEnabled = Json.Bool(Json.At(json, "enabled")) ?? true,
            Status = Json.Str(Json.At(json, "status")) ?? "installed",
            StatusDetail = Json.Str(Json.At(json, "status_detail")) ?? "",
            CreatedAt = JsonSupport.Timestamp(Json.At(json, "created_at")),
            UpdatedAt = JsonSupport.Timestamp(Json.At(json, "updated_at")),
            OwnerId = JsonSupport.Identifier(Json.At(json, "owner_id")),
            OwnerName = JsonSupport.NonBlank(Json.At(json, "owner_name")),
            AccessLevel = RawEnum.Parse<AccessLevel>(Json.Str(Json.At(json, "access_level"))),
            FolderId = JsonSupport.Identifier(Json.At(json, "folder_id")),
        };
    }

    /// <summary>What every surface shows in place of the raw name.</summary>
    public string Title => DisplayName.Length == 0 ? Name : DisplayName;

    /// <summary>A broken skill stops rendering until the owner fixes or replaces it.</summary>
    public bool IsFailed => Status == "error";

    /// <summary>Whether agents and runs will include this skill.</summary>
    public bool IsUsable => IsEnabled && !IsFailed;

    /// <summary>True for skills the viewer owns: the service marks them with the owner level, or
    /// the owner id matches the viewer's.</summary>
    public bool IsOwn(string userId) =>
        AccessLevel == Customization.AccessLevel.Owner ||
        !string.IsNullOrEmpty(userId) && OwnerId != null && OwnerId == userId;

    /// <summary>Whether the viewer may rename, retarget, or delete this skill.</summary>
    public bool CanManage(string userId) =>
        IsOwn(userId) || AccessLevel == Customization.AccessLevel.Editor;

    /// <summary>Which section a row sits in. The service has no such field — it comes from the
    /// viewer's owner id and the folder the skill is arranged under.</summary>
    /// <param name="userId">The viewer's id.</param>
    /// <param name="folders">Every folder the viewer can see, used to tell a team folder from a
    /// company one.</param>
    public SkillSource Source(string userId, IReadOnlyList<SkillFolder> folders)
    {
        // Ownership is checked first, so the viewer's own skill counts as Personal even when it
        // sits in a team or company folder. An empty userId never matches by owner id, but an
        // Owner access level still counts.
        if (IsOwn(userId))
        {
            return SkillSource.Personal;
        }
        // A skill with no folder skips the lookup. A folder id that is not among the visible
        // folders gives the same result as having no folder.
        var owned = FolderId == null ? null : folders.FirstOrDefault(folder => folder.Id == FolderId);
        if (owned == null)
        {
            // A skill that is neither owned nor placed in a known folder falls under Shared.
            return SkillSource.Shared;
        }
        // A folder with a team id puts the skill under Team. A folder without one puts it under
        // Company.
        return owned.TeamId != null ? SkillSource.Team : SkillSource.Company;
    }
}
