using System.Text.Json.Nodes;

namespace Zenvivia.Core.Transcriber;

/// <summary>The receipt of a request for access to a meeting.</summary>
public sealed record MeetingAccessReceipt(string MeetingId, AccessRequestStatus Status, string? OrganizerName = null);

/// <summary>
/// What asking the service to create a meeting comes back with: a live <see cref="Meeting"/>, or a
/// receipt when the attendee has to request access.
/// </summary>
public abstract record MeetingCreateResult
{
    public sealed record Created(Meeting Meeting) : MeetingCreateResult;

    public sealed record AccessRequest(MeetingAccessReceipt Receipt) : MeetingCreateResult;

    public static MeetingCreateResult? FromJson(JsonNode? json)
    {
        // The access-request shape is checked first and needs both a recognised status and a
        // non-empty id; failing either, the reply is read as a meeting instead.
        if (MeetingRaw.Parse<AccessRequestStatus>(Json.At(json, "accessRequestStatus")) is { } status
            && Json.NonEmpty(Json.At(json, "id")) is { } id)
            return new AccessRequest(new MeetingAccessReceipt(id, status, Json.NonEmpty(Json.At(json, "organizerName"))));

        // Returns null when the reply fits neither shape.
        return Meeting.FromJson(json) is { } meeting ? new Created(meeting) : null;
    }
}

/// <summary>A meeting series — metadata only.</summary>
public sealed record MeetingSeries(string Id, string Title)
{
    /// <summary>
    /// Absent string fields default to an empty string rather than null.
    /// </summary>
    public string TelemostUrl { get; init; } = "";
    public SeriesFrequency? Frequency { get; init; }
    public string Timezone { get; init; } = "";
    public DateTimeOffset? NextAt { get; init; }

    internal static MeetingSeries? FromJson(JsonNode? json)
    {
        // A series without a non-empty id is dropped as null; a missing title becomes an empty
        // string.
        if (Json.NonEmpty(Json.At(json, "id")) is not { } id) return null;
        return new MeetingSeries(id, Json.Str(Json.At(json, "title")) ?? "")
        {
            TelemostUrl = Json.Str(Json.At(json, "telemostUrl")) ?? "",
            Frequency = MeetingRaw.Parse<SeriesFrequency>(Json.At(json, "frequency")),
            Timezone = Json.Str(Json.At(json, "timezone")) ?? "",
            NextAt = MeetingDates.Epoch(Json.At(json, "nextAt")),
        };
    }
}

/// <summary>A RAG collection that can be picked, by id and display name; the name falls back to the id.</summary>
public sealed record RagCollectionOption(string Id, string Name)
{
    internal static RagCollectionOption? FromJson(JsonNode? json)
    {
        if (Json.NonEmpty(Json.At(json, "id")) is not { } id) return null;
        // An empty or missing name falls back to the id, so {"id":"c1"} gives Name "c1".
        return new RagCollectionOption(id, Json.NonEmpty(Json.At(json, "name")) ?? id);
    }
}

/// <summary>The recurrence a meeting series is scheduled with.</summary>
public sealed record MeetingRecurrence(SeriesFrequency Frequency, string Timezone);
