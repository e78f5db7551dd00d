/*
 * Polls the service for one video prediction and turns the reply into a MediaArtifact. A 404
 * becomes a final Expired failure; other API errors propagate. Replies whose status is neither
 * succeeded nor failed come back as Unknown, which Merge ignores when the earlier entry has a
 * known status.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

public sealed class MediaService(ApiClient api) : IMediaService
{
    public async Task<MediaArtifact> VideoStatusAsync(string predictionId, CancellationToken cancellation = default)
    {
        JsonNode body;
        try
        {
            body = await api.SendAsync(ApiRequest.Get(
                $"/api/v1/videos/predictions/{ChatPaths.Segment(predictionId)}/status"), cancellation).ConfigureAwait(false);
        }
        catch (ApiException e) when (e.Server?.Status == 404)
        {
            // Prediction forgotten: failed with no retryable class, so it
            // renders as final and the timeline converges instead of spinning.
            return new MediaArtifact(MediaKind.Video, MediaStatus.Failed)
                { PredictionId = predictionId, FailureClass = MediaFailureClass.Expired };
        }
        // A reply that is not a JSON object is treated as malformed.
        var artifact = MediaArtifact.FromJson(body, MediaKind.Video) ?? throw ApiException.Malformed();
        // FromJson would read "pending" as Pending, so only these two words keep the parsed
        // status.
        var terminal = Json.Str(Json.At(body, "status")) is "succeeded" or "failed";
        return artifact with
            {
            Status = terminal ? artifact.Status : MediaStatus.Unknown,
            PredictionId = artifact.PredictionId ?? predictionId,
            };
    }
}
