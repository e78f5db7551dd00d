/*
 * Decodes meeting JSON nodes into immutable records for directory users, participants, recipients
 * and access requests, and adds extension helpers that turn meeting enums back into their wire
 * strings. Each FromJson reads fields through the Json helpers and returns null when a required
 * identifier is missing or empty, so callers can filter out unusable entries. Absent optional text
 * becomes an empty string or null, and enum fields pass through MeetingRaw.Parse, which returns a
 * nullable enum.
 */
using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Transcriber;

// ---------------------------------------------------------------------------
// raw values & tolerant decoding
//
// RawValue() spells the wire string back on the call site even when it is the
// plain case name.
// ---------------------------------------------------------------------------

public static class MeetingRaw
{
    /// <summary>
    /// Each overload forwards to the generic RawValue with its own enum type, so callers can write
    /// status.RawValue() without a type argument.
    /// </summary>
    public static string RawValue(this MeetingStatus value) => value.RawValue<MeetingStatus>();
    public static string RawValue(this MeetingJoinMode value) => value.RawValue<MeetingJoinMode>();
    public static string RawValue(this MeetingRecipientMode value) => value.RawValue<MeetingRecipientMode>();
    public static string RawValue(this SeriesFrequency value) => value.RawValue<SeriesFrequency>();
    public static string RawValue(this MeetingExportFormat value) => value.RawValue<MeetingExportFormat>();
    public static string RawValue(this MeetingExportKind value) => value.RawValue<MeetingExportKind>();

    /// <summary>
    /// Reads the node as a string first, so a missing node reaches the string overload as null.
    /// </summary>
    internal static T? Parse<T>(JsonNode? node) where T : struct, Enum => Json.Str(node).Parse<T>();

    /// <summary>
    /// Accepts a null raw string and hands it unchanged to RawValues.Parse.
    /// </summary>
    internal static T? Parse<T>(this string? raw) where T : struct, Enum => RawValues.Parse<T>(raw);
}

// ---------------------------------------------------------------------------
// directory & participants
// ---------------------------------------------------------------------------

/// <summary>One user from the directory.</summary>
public sealed record DirectoryUser(string Id, string Name, string Email)
{
    internal static DirectoryUser? FromJson(JsonNode json)
    {
        // Only the id is required. Without it the whole user is dropped, while a missing name or
        // email becomes an empty string.
        var id = Json.NonEmpty(Json.At(json, "id"));
        return id is null ? null : new DirectoryUser(id, Json.Str(Json.At(json, "name")) ?? "", Json.Str(Json.At(json, "email")) ?? "");
    }
}

/// <summary>A meeting participant.</summary>
public sealed record MeetingParticipant(string Id, string DisplayName)
{
    public ParticipantSource? Source { get; init; }
    public string? Role { get; init; }
    public ParticipantMatch? Match { get; init; }
    public string? MatchedUserId { get; init; }
    public string? LinkedParticipantId { get; init; }
    /// <summary>
    /// Starts from an empty array built from a default span, so a participant created in code
    /// without candidates gets an empty list rather than null.
    /// </summary>
    public ValueArray<string> CandidateUserIds { get; init; } = ValueArray.Create<string>(default(ReadOnlySpan<string>));

    internal static MeetingParticipant? FromJson(JsonNode json)
    {
        var id = Json.NonEmpty(Json.At(json, "id"));
        if (id is null) return null;
        return new MeetingParticipant(id, Json.Str(Json.At(json, "displayName")) ?? "")
        {
            Source = MeetingRaw.Parse<ParticipantSource>(Json.At(json, "source")),
            Role = Json.NonEmpty(Json.At(json, "role")),
            Match = MeetingRaw.Parse<ParticipantMatch>(Json.At(json, "match")),
            MatchedUserId = Json.NonEmpty(Json.At(json, "matchedUserId")),
            LinkedParticipantId = Json.NonEmpty(Json.At(json, "linkedParticipantId")),
            CandidateUserIds = ValueArray.Create<string>((JsonReading.Strings(Json.At(json, "candidateUserIds")) ?? []).ToArray())
        };
    }
}

// ---------------------------------------------------------------------------
// recipients & access requests
// ---------------------------------------------------------------------------

/// <summary>
/// One meeting recipient. Publish/error are mutable display state.
/// </summary>
public sealed record MeetingRecipient(string UserId, string Name, string Email)
{
    /// <summary>
    /// This default applies only to recipients built in code. FromJson sets Source explicitly and
    /// uses an empty string when the field is absent, so decoded recipients never get this default.
    /// </summary>
    public string Source { get; init; } = "manual";
    public PublishState? PublishState { get; init; }
    public string? ErrorText { get; init; }
    public bool AccessRevoked { get; init; }
    public bool RevocationPending { get; init; }

    internal static MeetingRecipient? FromJson(JsonNode json)
    {
        var userId = Json.NonEmpty(Json.At(json, "userId"));
        if (userId is null) return null;
        return new MeetingRecipient(userId, Json.Str(Json.At(json, "name")) ?? "", Json.Str(Json.At(json, "email")) ?? "")
        {
            Source = Json.Str(Json.At(json, "source")) ?? "",
            PublishState = MeetingRaw.Parse<PublishState>(Json.At(json, "publishState")),
            ErrorText = Json.NonEmpty(Json.At(json, "errorText")),
            AccessRevoked = Json.Bool(Json.At(json, "accessRevoked")) ?? false,
            RevocationPending = Json.Bool(Json.At(json, "revocationPending")) ?? false
        };
    }
}

/// <summary>
/// A request to open someone else's meeting. Keyed on meetingId-userId.
/// </summary>
public sealed record MeetingAccessRequest(string MeetingId, string UserId, string Name, string Email)
{
    public string OrganizationId { get; init; } = "";
    public AccessRequestStatus Status { get; init; }
    public DateTimeOffset? CreatedAt { get; init; }
    public string? OrganizerName { get; init; }
    public string? MeetingTitle { get; init; }

    /// <summary>
    /// Derived from both keys, for example meetingId "m1" and userId "u7" give "m1-u7".
    /// </summary>
    public string Id => $"{MeetingId}-{UserId}";

    internal static MeetingAccessRequest? FromJson(JsonNode json)
    {
        var meetingId = Json.NonEmpty(Json.At(json, "meetingId"));
        var userId = Json.NonEmpty(Json.At(json, "userId"));
        var status = MeetingRaw.Parse<AccessRequestStatus>(Json.At(json, "status"));
        // Status is required along with both ids because the Status property is not nullable.
        // After this check, status.Value below cannot fail.
        if (meetingId is null || userId is null || status is null) return null;
        return new MeetingAccessRequest(meetingId, userId, Json.Str(Json.At(json, "name")) ?? "", Json.Str(Json.At(json, "email")) ?? "")
        {
            OrganizationId = Json.Str(Json.At(json, "organizationId")) ?? "",
            Status = status.Value,
            CreatedAt = MeetingDates.Epoch(Json.At(json, "createdAt")),
            OrganizerName = Json.NonEmpty(Json.At(json, "organizerName")),
            MeetingTitle = Json.NonEmpty(Json.At(json, "meetingTitle"))
        };
    }
}
