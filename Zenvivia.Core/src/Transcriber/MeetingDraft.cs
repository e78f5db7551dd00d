/*
 * Holds a meeting to be created and turns it into a snake_case JSON object through Body, with
 * enums written via MeetingRaw.RawValue and dates via MeetingDates.Iso.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Transcriber;

public sealed record MeetingDraft(string RequestId, string TelemostUrl) {
    public string Title { get; init; } = "";
    public MeetingJoinMode JoinMode { get; init; }
    public DateTimeOffset? ScheduledFor { get; init; }
    public MeetingRecipientMode RecipientMode { get; init; }
    public ValueArray<string> RecipientUserIds { get; init; } = ValueArray.Create<string>();
    /// <summary>
    /// The organizer is included unless a caller sets this to false.
    /// </summary>
    public bool IncludeOrganizer { get; init; } = true;
    public string? RagCollectionId { get; init; }
    public ValueArray<string> ParticipantNames { get; init; } = ValueArray.Create<string>();
    public MeetingRecurrence? Recurrence { get; init; }

    public JsonObject Body() {
        var value = new JsonObject {
            ["request_id"] = RequestId,
            ["title"] = Title,
            ["telemost_url"] = TelemostUrl,
            ["join_mode"] = MeetingRaw.RawValue(JoinMode),
            ["recipient_mode"] = MeetingRaw.RawValue(RecipientMode),
            ["recipient_user_ids"] = new JsonArray([.. RecipientUserIds.Select(id => (JsonNode?)id)]),
            ["include_organizer"] = IncludeOrganizer,
            ["participant_names"] = new JsonArray([.. ParticipantNames.Select(name => (JsonNode?)name)])
        };
        // Optional fields are added only when set, so unset values are left out rather than
        // written as null.
        if (ScheduledFor is { } scheduled) value["scheduled_for"] = MeetingDates.Iso(scheduled);
        if (RagCollectionId is not null) value["rag_collection_id"] = RagCollectionId;
        // Recurrence becomes a nested object holding its frequency and timezone.
        if (Recurrence is not null) value["recurrence"] = new JsonObject {
            ["frequency"] = MeetingRaw.RawValue(Recurrence.Frequency),
            ["timezone"] = Recurrence.Timezone
        };
        return value;
    }
}
