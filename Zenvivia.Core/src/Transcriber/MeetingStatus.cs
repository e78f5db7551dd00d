namespace Zenvivia.Core.Transcriber;

/// <summary>Where a meeting's recording stands; the wire spells each member in snake_case.</summary>
public enum MeetingStatus
{
    Unknown,
    Scheduled,
    Joining,
    WaitingForAdmission,
    HumanActionRequired,
    RecordingStarted,
    WaitingForRecordingFile,
    MediaReady,
    Transcribing,
    Published,
    Cancelled,
    Failed,
    RecordingNotPermitted,
    SessionExpired,
    HumanActionTimeout,
    Expired,
}
