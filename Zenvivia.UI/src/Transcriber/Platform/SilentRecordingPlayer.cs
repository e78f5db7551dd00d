using Avalonia.Threading;

namespace Zenvivia.UI.Transcriber.Platform;

/// <summary>
/// A player without sound: it reads the file's length (WAV) and moves its position in real time
/// while playing, stopping at the end, so the bar, seeking and scrubbing behave as with audio.
/// </summary>
public sealed class SilentRecordingPlayer : IRecordingPlayer
{
    static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(250);

    readonly DispatcherTimer timer = new() { Interval = Tick };
    DateTimeOffset startedAt;
    double startedFrom;

    public SilentRecordingPlayer() => timer.Tick += (_, _) => Advance();

    public event Action? Changed;

    public bool IsPlaying { get; private set; }

    public double Duration { get; private set; }

    public double CurrentTime { get; private set; }

    public void Load(string path)
    {
        Stop();
        Duration = File.Exists(path) ? RecordingAudio.WaveSeconds(File.ReadAllBytes(path)) ?? 0 : 0;
        CurrentTime = 0;
        Changed?.Invoke();
    }

    public void Toggle()
    {
        if (IsPlaying) Pause();
        else PlayFrom(CurrentTime >= Duration ? 0 : CurrentTime);
    }

    public void PlayFrom(double seconds)
    {
        CurrentTime = Math.Clamp(seconds, 0, Duration);
        startedFrom = CurrentTime;
        startedAt = DateTimeOffset.UtcNow;
        IsPlaying = CurrentTime < Duration;
        if (IsPlaying) timer.Start();
        Changed?.Invoke();
    }

    public void Scrub(double seconds)
    {
        if (IsPlaying) PlayFrom(seconds);
        else
        {
            CurrentTime = Math.Clamp(seconds, 0, Duration);
            Changed?.Invoke();
        }
    }

    public void Stop()
    {
        Pause();
        CurrentTime = 0;
        Changed?.Invoke();
    }

    void Pause()
    {
        if (!IsPlaying) return;
        Advance();
        IsPlaying = false;
        timer.Stop();
        Changed?.Invoke();
    }

    void Advance()
    {
        if (!IsPlaying) return;
        CurrentTime = Math.Min(Duration, startedFrom + (DateTimeOffset.UtcNow - startedAt).TotalSeconds);
        if (CurrentTime >= Duration)
        {
            IsPlaying = false;
            timer.Stop();
        }
        Changed?.Invoke();
    }

    public void Dispose()
    {
        timer.Stop();
        IsPlaying = false;
    }
}
