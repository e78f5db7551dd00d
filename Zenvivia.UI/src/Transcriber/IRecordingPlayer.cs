namespace Zenvivia.UI.Transcriber;

/// <summary>
/// Plays one prepared recording file: play/pause, play from a second, scrub, stop. It keeps the
/// play state, the duration and the position, and raises Changed whenever any of them moves.
/// </summary>
public interface IRecordingPlayer : IDisposable
{
    event Action? Changed;

    bool IsPlaying { get; }

    /// <summary>Seconds; 0 until a file is loaded.</summary>
    double Duration { get; }

    double CurrentTime { get; }

    void Load(string path);

    void Toggle();

    void PlayFrom(double seconds);

    void Scrub(double seconds);

    void Stop();
}
