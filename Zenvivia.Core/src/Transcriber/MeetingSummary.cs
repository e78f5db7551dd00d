/*
 * Builds a meeting summary's state from JSON and exposes whether it is still generating or already
 * has text.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Transcriber;

public sealed record MeetingSummary(SummaryStatus Status = SummaryStatus.NotRequested) {
    public string Text { get; init; } = "";
    public long UpdatedAt { get; init; }
    public string? Error { get; init; }
    public bool SourceChanged { get; init; }
    public bool RetryRequiresRegeneration { get; init; }
    public string? ModelId { get; init; }

    /// <summary>
    /// Pending and Running both count as in progress.
    /// </summary>
    public bool IsGenerating => Status is SummaryStatus.Pending or SummaryStatus.Running;
    public bool HasText => !string.IsNullOrWhiteSpace(Text);

    public static MeetingSummary? FromJson(JsonNode? json) {
        // Returns null when status is missing or not a known SummaryStatus, so no summary is built
        // from such an object.
        if (MeetingRaw.Parse<SummaryStatus>(Json.At(json, "status")) is not { } status) return null;
        return new MeetingSummary(status) {
            Text = Json.Str(Json.At(json, "text")) ?? "",
            UpdatedAt = Json.Int(Json.At(json, "updated_at")) ?? 0,
            Error = Json.NonEmpty(Json.At(json, "error")),
            SourceChanged = Json.Bool(Json.At(json, "source_changed")) == true,
            RetryRequiresRegeneration = Json.Bool(Json.At(json, "retry_requires_regeneration")) == true,
            ModelId = Json.NonEmpty(Json.At(json, "model_id"))
        };
    }
}
