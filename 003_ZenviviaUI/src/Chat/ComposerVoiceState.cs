using System.Collections.Generic;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Chat;

/// <summary>
/// The composer's share of voice input: whether dictation or voice mode may start now (the
/// composer decides), and what the dictation is doing (the voice features report it).
/// </summary>
public sealed class ComposerVoiceState : Observable
{
	/// <summary>Voice can start when idle, or during a run that waits for the user's answer.</summary>
	public bool CanStart { get => canStart; set => Set(ref canStart, value); }
	bool canStart = true;

	public bool IsRecording { get => isRecording; set => Set(ref isRecording, value); }
	bool isRecording;

	public bool IsProcessing { get => isProcessing; set => Set(ref isProcessing, value); }
	bool isProcessing;

	/// <summary>The recent input levels the dictation wave draws.</summary>
	public IReadOnlyList<double> Levels { get => levels; set => Set(ref levels, value); }
	IReadOnlyList<double> levels = [];
}
