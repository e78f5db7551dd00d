using System;
using System.Threading;
using System.Threading.Tasks;
using Zenvivia.Core.Transcriber;
using Zenvivia.UI.Transcriber.Platform;

namespace Zenvivia.UI.Transcriber;

/// Side effects a transcriber view requests from its host: reading the clock and the
/// active calendar, opening a linked folder, persisting changes, and handing a recording
/// to the platform's player. A test can substitute any of them.
public sealed class TranscriberEnvironment
{
    /// Reads the current instant.
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.Now;

    /// Asks the operating system to open a folder or note link in its own application.
    /// Optional.
    public Action<Uri>? OpenLink { get; set; }

    /// Persists bytes at a relative path. Returns whether it wrote anything. Optional.
    public Func<byte[], string, Task<bool>>? SaveFile { get; set; }

    /// The format the active calendar renders dates with.
    public MeetingDateFormat Format => new(Calendar);

    /// The calendar dates are rendered in.
    public MeetingCalendar Calendar { get; init; } = MeetingCalendar.Local;

    /// How the recording player pauses between polls. A test replaces it with one that
    /// returns immediately, so driving the cycles costs no real seconds.
    public Func<TimeSpan, CancellationToken, Task> Sleep { get; init; } = Task.Delay;

    /// Names the request a recording poll sends. A test supplies fixed values.
    public Func<string> MakeRequestId { get; init; } = () => Guid.NewGuid().ToString();

    /// Prepares a recording for the platform's player and returns where it can be found.
    public Func<byte[], CancellationToken, Task<string>> PrepareRecording { get; init; }
        = RecordingPlayers.PrepareAsync;

    /// Remembers which calendar is in use.
    public ICalendarPreferenceStore Preferences { get; init; }
        = new FileCalendarPreferences(FileCalendarPreferences.DefaultPath());

    /// Builds the player a recording column sits on; left alone this is the platform's
    /// own player.
    public Func<IRecordingPlayer> MakePlayer { get; init; } = RecordingPlayers.Create;
}
