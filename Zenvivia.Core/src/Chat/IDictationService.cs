namespace Zenvivia.Core.Chat;

/// What dictation is busy with.
public enum DictationPhase
{
    Idle,
    Starting,
    Recording,
    Processing,
}

/// Speech to text for the message box.
public interface IDictationService
{
    Task<DictationConfig> ConfigAsync(CancellationToken cancellation = default);

    /// <summary>
    /// Streaming path: audio chunks go out over the socket while recording is under way.
    /// </summary>
    Task<ISpeechSocket> OpenStreamAsync(CancellationToken cancellation = default);

    /// <summary>
    /// Whole-recording path: one WAV sent after recording ends, answered with its text.
    /// </summary>
    Task<string> TranscribeAsync(byte[] wav, CancellationToken cancellation = default);
}

/// Chat files: upload, content and thumbnails.
public interface IFilesService
{
    Task<UploadedFile> UploadAsync(string fileName, string contentType, byte[] data, CancellationToken cancellation = default);

    /// <summary>
    /// Returns the whole file in memory.
    /// </summary>
    Task<byte[]> ContentAsync(string fileId, CancellationToken cancellation = default);

    /// Bytes of the attachment preview behind a "file:" thumbnail link.
    Task<byte[]> ThumbnailAsync(string thumbnailFileId, CancellationToken cancellation = default);
}
