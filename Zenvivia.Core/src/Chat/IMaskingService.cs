namespace Zenvivia.Core.Chat;

/// Masking of chat answers.
public interface IMaskingService
{
    /// Switches whether the current chat's answers are masked.
    Task<MaskingSettings> SetChatMaskingAsync(bool isOn, CancellationToken cancellation = default);
}

/// The status of a generated video.
public interface IMediaService
{
    /// <summary>
    /// Looked up by prediction id. The artifact's status tells whether the video is ready.
    /// </summary>
    Task<MediaArtifact> VideoStatusAsync(string predictionId, CancellationToken cancellation = default);
}
