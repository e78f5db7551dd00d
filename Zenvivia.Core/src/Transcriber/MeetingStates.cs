namespace Zenvivia.Core.Transcriber;

/// <summary>Whether a recipient got the recording.</summary>
public enum PublishState { Published, Pending, Error }

/// <summary>The state of a request for access to someone else's meeting.</summary>
public enum AccessRequestStatus { Pending, Approved, Rejected }

/// <summary>Where a participant came from: the Telemost list, the diarized speakers, or by hand.</summary>
public enum ParticipantSource { Telemost, Speaker, Manual }

/// <summary>How a participant matched a directory user.</summary>
public enum ParticipantMatch { Exact, Candidates, None }

/// <summary>The state of a meeting's AI summary.</summary>
public enum SummaryStatus { NotRequested, Pending, Running, Failed, Ready }
