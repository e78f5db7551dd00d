/*
 * Turns one meeting JSON object into an immutable Meeting record and offers two derived views of
 * it. FromJson reads each property through the Json helpers and falls back to empty strings,
 * false, empty arrays or enum defaults when a property is absent. It hands nested arrays to the
 * element types' own FromJson and drops any item those return null for. It returns null when the
 * id, the status text or both timestamps usable for the schedule are missing. HasTranscript and
 * AsCard then work on the built record alone, with no further JSON reading.
 */
using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Transcriber;

/// <summary>
/// A meeting as the transcriber web app shapes it. <c>SpeakerMap</c> is keyed by diarization tag, so it stays a <see cref="ValueMap"/>;
/// optional timestamps are <see cref="DateTimeOffset"/>?.
/// </summary>
public sealed record Meeting(string Id, string UserId, string Title, DateTimeOffset ScheduledFor, MeetingStatus Status)
{
    public string? OrganizationId { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null, and FromJson keeps that when telemostUrl is
    /// absent, so callers never need a null check here.
    /// </summary>
    public string TelemostUrl { get; init; } = "";

    public MeetingJoinMode JoinMode { get; init; }

    public DateTimeOffset? StartedAt { get; init; }

    public DateTimeOffset? EndedAt { get; init; }

    public string? DurationLabel { get; init; }

    public string? RecorderJobId { get; init; }

    public bool RecordingAvailable { get; init; }

    /// <summary>
    /// Nullable so a missing permission flag stays distinct from an explicit false; FromJson leaves
    /// it null when canManage is absent, and CanDelete below follows the same rule.
    /// </summary>
    public bool? CanManage { get; init; }

    public bool? CanDelete { get; init; }

    public bool IsShared { get; init; }

    public string? OwnerName { get; init; }

    public bool JoinedExisting { get; init; }

    /// <summary>
    /// Starts as an empty array, the same value FromJson produces when joinRequests is missing or
    /// holds no items that parse.
    /// </summary>
    public ValueArray<MeetingAccessRequest> JoinRequests { get; init; } = ValueArray.Create<MeetingAccessRequest>([]);

    public string? ErrorText { get; init; }

    public string? RecordingWarning { get; init; }

    public MeetingRecipientMode RecipientMode { get; init; }

    /// <summary>
    /// True both here and in FromJson when includeOrganizer is absent, so only an explicit false in
    /// the JSON turns it off.
    /// </summary>
    public bool IncludeOrganizer { get; init; } = true;

    public ValueArray<MeetingRecipient> Recipients { get; init; } = ValueArray.Create<MeetingRecipient>([]);

    public ValueArray<MeetingParticipant> Participants { get; init; } = ValueArray.Create<MeetingParticipant>([]);

    /// <summary>
    /// FromJson keeps only entries whose JSON value reads as a string; any other entry is dropped
    /// rather than stored as null.
    /// </summary>
    public ValueMap SpeakerMap { get; init; } = ValueMap.Empty;

    public ValueArray<string> SpeakerIds { get; init; } = ValueArray.Create<string>([]);

    /// <summary>
    /// The recurring-auto-record series this meeting belongs to, or null for a one-off.
    /// </summary>
    public string? SeriesId { get; init; }

    public bool? SeriesActive { get; init; }

    public string? RagCollectionId { get; init; }

    public ValueArray<string> ParticipantNames { get; init; } = ValueArray.Create<string>([]);

    public ValueArray<TranscriptLine> TranscriptLines { get; init; } = ValueArray.Create<TranscriptLine>([]);

    /// <summary>
    /// Stored as read, so it may be blank; HasTranscript treats null or whitespace-only text as no
    /// transcript and then looks at TranscriptLines instead.
    /// </summary>
    public string? Transcript { get; init; }

    public string? TranscriptFileName { get; init; }

    public ValueArray<MeetingStatusEvent> StatusHistory { get; init; } = ValueArray.Create<MeetingStatusEvent>([]);

    /// <summary>
    /// Besides being stored, the createdAt value is also the fallback FromJson uses for
    /// ScheduledFor.
    /// </summary>
    public DateTimeOffset? CreatedAt { get; init; }

    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>
    /// True when there is any speech at all: a full transcript, or diarized lines.
    /// </summary>
    public bool HasTranscript => !string.IsNullOrWhiteSpace(Transcript) || TranscriptLines.Count > 0;

    /// <summary>
    /// The same meeting with its (potentially large) transcript stripped, for list rows.
    /// </summary>
    public Meeting AsCard() => this with { Transcript = null, TranscriptLines = ValueArray.Create<TranscriptLine>([]) };

    /// <summary>
    /// Example: an object with id "m1", status "done" and createdAt but no scheduledFor yields a
    /// Meeting whose ScheduledFor equals its CreatedAt. A status text that does not parse becomes
    /// MeetingStatus.Unknown instead of rejecting the meeting.
    /// </summary>
    public static Meeting? FromJson(JsonNode? json)
    {
        string? id = Json.NonEmpty(Json.At(json, "id"));

        // The id and the status text are the first two required fields; if either is missing,
        // nothing else is read.
        if (id is null || Json.Str(Json.At(json, "status")) is not { } statusText)
        {
            return null;
        }

        // Read once here because it serves twice, as the schedule fallback and as CreatedAt.
        DateTimeOffset? createdAt = MeetingDates.Stamp(Json.At(json, "createdAt"));

        // scheduledFor wins when present; null is returned only when neither scheduledFor nor
        // createdAt yields a timestamp.
        if ((MeetingDates.Stamp(Json.At(json, "scheduledFor")) ?? createdAt) is not { } scheduledFor)
        {
            return null;
        }

        // userId and title fall back to empty strings because the positional constructor takes
        // non-null strings.
        return new Meeting(id, Json.Str(Json.At(json, "userId")) ?? "", Json.Str(Json.At(json, "title")) ?? "", scheduledFor, RawValues.Parse<MeetingStatus>(statusText) ?? MeetingStatus.Unknown)
        {
            // Each nested array passes its items to that type's FromJson and filters nulls with
            // OfType, so an unusable entry shortens the array instead of failing the whole
            // meeting. Missing string lists become empty arrays.
            OrganizationId = Json.NonEmpty(Json.At(json, "organizationId")),
            TelemostUrl = Json.Str(Json.At(json, "telemostUrl")) ?? "",
            JoinMode = MeetingRaw.Parse<MeetingJoinMode>(Json.At(json, "joinMode")) ?? default(MeetingJoinMode),
            StartedAt = MeetingDates.Stamp(Json.At(json, "startedAt")),
            EndedAt = MeetingDates.Stamp(Json.At(json, "endedAt")),
            DurationLabel = Json.NonEmpty(Json.At(json, "durationLabel")),
            RecorderJobId = Json.NonEmpty(Json.At(json, "recorderJobId")),
            RecordingAvailable = Json.Bool(Json.At(json, "recordingAvailable")) ?? false,
            CanManage = Json.Bool(Json.At(json, "canManage")),
            CanDelete = Json.Bool(Json.At(json, "canDelete")),
            IsShared = Json.Bool(Json.At(json, "shared")) ?? false,
            OwnerName = Json.NonEmpty(Json.At(json, "ownerName")),
            JoinedExisting = Json.Bool(Json.At(json, "joinedExisting")) ?? false,
            JoinRequests = ValueArray.Create(Json.Arr(Json.At(json, "joinRequests")).Select(MeetingAccessRequest.FromJson).OfType<MeetingAccessRequest>().ToArray()),
            ErrorText = Json.NonEmpty(Json.At(json, "errorText")),
            RecordingWarning = Json.NonEmpty(Json.At(json, "recordingWarning")),
            RecipientMode = MeetingRaw.Parse<MeetingRecipientMode>(Json.At(json, "recipientMode")) ?? default(MeetingRecipientMode),
            IncludeOrganizer = Json.Bool(Json.At(json, "includeOrganizer")) ?? true,
            Recipients = ValueArray.Create(Json.Arr(Json.At(json, "recipients")).Select(MeetingRecipient.FromJson).OfType<MeetingRecipient>().ToArray()),
            Participants = ValueArray.Create(Json.Arr(Json.At(json, "participants")).Select(MeetingParticipant.FromJson).OfType<MeetingParticipant>().ToArray()),
            SpeakerMap = new ValueMap(Json.Obj(Json.At(json, "speakerMap")).Where(pair => Json.Str(pair.Value) is not null).Select(pair => KeyValuePair.Create(pair.Key, Json.Str(pair.Value)!))),
            SpeakerIds = ValueArray.Create((JsonReading.Strings(Json.At(json, "speakerIds")) ?? []).ToArray()),
            SeriesId = Json.NonEmpty(Json.At(json, "seriesId")),
            SeriesActive = Json.Bool(Json.At(json, "seriesActive")),
            RagCollectionId = Json.NonEmpty(Json.At(json, "ragCollectionId")),
            ParticipantNames = ValueArray.Create((JsonReading.Strings(Json.At(json, "participantNames")) ?? []).ToArray()),
            TranscriptLines = ValueArray.Create(Json.Arr(Json.At(json, "transcriptLines")).Select(TranscriptLine.FromJson).OfType<TranscriptLine>().ToArray()),
            Transcript = Json.Str(Json.At(json, "transcript")),
            TranscriptFileName = Json.NonEmpty(Json.At(json, "transcriptFileName")),
            StatusHistory = ValueArray.Create(Json.Arr(Json.At(json, "statusHistory")).Select(HistoryEvent).OfType<MeetingStatusEvent>().ToArray()),
            CreatedAt = createdAt,
            UpdatedAt = MeetingDates.Stamp(Json.At(json, "updatedAt"))
        };
    }

    /// <summary>
    /// Builds one history entry and returns null when the item has no status string; FromJson's
    /// OfType then discards it. The at and note values are optional and may stay null.
    /// </summary>
    private static MeetingStatusEvent? HistoryEvent(JsonNode? item)
    {
        return Json.Str(Json.At(item, "status")) is not { } statusText
            ? null
            : new MeetingStatusEvent(RawValues.Parse<MeetingStatus>(statusText) ?? MeetingStatus.Unknown, MeetingDates.Stamp(Json.At(item, "at")), Json.NonEmpty(Json.At(item, "note")));
    }
}
