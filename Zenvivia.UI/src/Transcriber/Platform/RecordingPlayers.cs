using Zenvivia.Core.Transcriber;

namespace Zenvivia.UI.Transcriber.Platform;

/// <summary>
/// Turns a downloaded recording into the local file the player opens, and builds the player. No
/// audio output is wired here on any system, so the player is the silent one: it keeps position,
/// duration and play state without sounding.
/// </summary>
public static class RecordingPlayers
{
    public static async Task<string> PrepareAsync(byte[] audio, CancellationToken cancellation)
    {
        if (audio.Length == 0) throw new RecordingAudioException(RecordingAudioFailure.Empty, "Запись пуста");
        var extension = RecordingAudio.FileExtension(audio);
        if (extension == "bin") throw new RecordingAudioException(RecordingAudioFailure.Unsupported, "Формат записи не распознан");
        var path = Path.Combine(Path.GetTempPath(), "zenvivia-recording-" + Guid.NewGuid().ToString("N") + "." + extension);
        try
        {
            await File.WriteAllBytesAsync(path, audio, cancellation);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new RecordingAudioException(RecordingAudioFailure.Unwritable, "Не удалось сохранить запись", error);
        }
        return path;
    }

    public static IRecordingPlayer Create() => new SilentRecordingPlayer();
}
