namespace Zenvivia.Core.Transcriber;

/// <summary>Why a downloaded recording cannot be played.</summary>
public enum RecordingAudioFailure { Empty, Unsupported, Unwritable }
