namespace Zenvivia.Core.Transcriber;

/// <summary>
/// One entry of a capture's status timeline — a recorded status transition,
/// not transcript content.
/// </summary>
/// <param name="Status">The status the capture entered.</param>
/// <param name="At">When the transition was recorded.</param>
/// <param name="Note">An optional human-readable note (e.g. a failure summary).</param>
public sealed record MeetingStatusEvent(
    MeetingStatus Status,
    DateTimeOffset? At = null,
    string? Note = null);
