namespace Zenvivia.Core.Transcriber;

/// <summary>The colour a status, badge or notice is drawn in.</summary>
public enum MeetingTone { Neutral, Accent, Success, Warning, Danger }
