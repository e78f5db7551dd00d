namespace Zenvivia.Core.Transcriber;

/// <summary>When the bot joins: now, at the scheduled time, or on its own from the calendar.</summary>
public enum MeetingJoinMode { Now, Scheduled, Auto }

/// <summary>Who receives the recording.</summary>
public enum MeetingRecipientMode { Me, Manual, Organization }

/// <summary>Which meetings a list asks for.</summary>
public enum MeetingScope { Mine, Owned, Shared, All }

/// <summary>How often a series repeats.</summary>
public enum SeriesFrequency { Daily, Weekly }

/// <summary>The repetition chosen in the create form.</summary>
public enum MeetingRepetition { None, Daily, Weekly }

/// <summary>The status filters of the meeting feed.</summary>
public enum MeetingFilter { Scheduled, Active, Ready, Attention }
