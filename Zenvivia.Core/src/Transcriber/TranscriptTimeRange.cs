namespace Zenvivia.Core.Transcriber;

/// <summary>One spoken line of a meeting: where it started and ended in the recording, and the text.
/// Times are in seconds from the start of the recording.</summary>
public sealed record TranscriptTimeRange(double Start, double End, string Text);
