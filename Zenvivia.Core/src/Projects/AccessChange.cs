using System.Text.Json.Nodes;

namespace Zenvivia.Core.Projects;

/// <summary>
/// One subject's new access level, as the server spells it.
/// </summary>
public sealed record AccessChange(AccessSubjectType SubjectType, string SubjectId, AccessGrantLevel Level)
{
    /// <summary>The kind of subject the grant targets.</summary>
    public AccessSubjectType SubjectType { get; init; } = SubjectType;

    /// <summary>The user's or team's id.</summary>
    public string SubjectId { get; init; } = SubjectId;

    /// <summary>The level to give.</summary>
    public AccessGrantLevel Level { get; init; } = Level;

    /// <summary>JSON encoding: <c>{ subject_type, subject_id, level }</c>.</summary>
    public JsonObject ToJson() => new()
    {
        ["subject_type"] = AccessLabels.RawValue(SubjectType),
        ["subject_id"] = SubjectId,
        ["level"] = AccessLabels.RawValue(Level),
    };
}
