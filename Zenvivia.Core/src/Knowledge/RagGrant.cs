using System.Text.Json.Nodes;

namespace Zenvivia.Core.Knowledge;
using Zenvivia.Core.Chat;

/// <summary>One subject's level on a folder, as the server lists it.</summary>
public sealed record RagGrant(RagSubjectType SubjectType, string SubjectId, string Label, RagGrantLevel Level)
{
    public DateTimeOffset? GrantedAt { get; init; }

    /// <summary>The subject's kind and id together, unique within one folder.</summary>
    public string Id => RagAccessTexts.RawValue(SubjectType) + ":" + SubjectId;

    /// <summary>
    ///     A row with an unknown kind, no subject or an unknown level is no grant at all; a
    ///     missing label falls back to the subject's id.
    /// </summary>
    internal static RagGrant? FromJson(JsonNode? json)
    {
        // Any one of the three failing drops the whole row, not just that field.
        if (RawValues.Parse<RagSubjectType>(Json.Str(Json.At(json, "subject_type"))) is not { } subjectType
            || JsonReading.NonBlank(Json.At(json, "subject_id")) is not { } subjectId
            || RawValues.Parse<RagGrantLevel>(Json.Str(Json.At(json, "level"))) is not { } level)
        {
            return null;
        }

        // For example, subject "u42" with no label gets the label "u42".
        return new RagGrant(subjectType, subjectId, JsonReading.NonBlank(Json.At(json, "label")) ?? subjectId, level)
        {
            // The server sends epoch seconds. A missing value leaves the time null.
            GrantedAt = JsonReading.EpochSeconds(Json.At(json, "granted_at")),
        };
    }
}

/// <summary>A grant to set, in the shape the server takes it.</summary>
public sealed record RagGrantChange(RagSubjectType SubjectType, string SubjectId, RagGrantLevel Level)
{
    /// <summary>
    /// Only kind, id and level are sent; label and time are never part of a change.
    /// </summary>
    internal JsonObject ToJson() =>
        new()
        {
            ["subject_type"] = RagAccessTexts.RawValue(SubjectType),
            ["subject_id"] = SubjectId,
            ["level"] = RagAccessTexts.RawValue(Level),
        };
}
