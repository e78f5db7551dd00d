namespace Zenvivia.UI.Transcriber;

/// <summary>What the meeting detail shows: the transcript or the summary.</summary>
public enum MeetingViewMode { Transcript, Summary }
