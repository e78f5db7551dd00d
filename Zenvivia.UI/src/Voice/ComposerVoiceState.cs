using System;
using System.Collections.Generic;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Voice;

/// <summary>
/// The composer's voice buttons: whether voice may start now (the composer decides), what the
/// dictation is doing (the voice features report it), and the requests the buttons raise.
/// </summary>
public sealed class ComposerVoiceState : Observable
{
	public ComposerVoiceState()
	{
		DictateCommand = new Command(() => DictateRequested?.Invoke(), () => CanStart || IsRecording);
		TalkCommand = new Command(() => TalkRequested?.Invoke(), () => CanStart);
	}

	/// <summary>Starts dictation, or finishes the one recording.</summary>
	public Command DictateCommand { get; }
	/// <summary>Opens voice mode.</summary>
	public Command TalkCommand { get; }

	public event Action? DictateRequested;
	public event Action? TalkRequested;

	/// <summary>Voice can start when idle, or during a run that waits for the user's answer.</summary>
	public bool CanStart
	{
		get => canStart;
		set { if (Set(ref canStart, value)) Refresh(); }
	}
	bool canStart = true;

	public bool IsRecording
	{
		get => isRecording;
		set { if (Set(ref isRecording, value)) Refresh(); }
	}
	bool isRecording;

	public bool IsProcessing { get => isProcessing; set => Set(ref isProcessing, value); }
	bool isProcessing;

	/// <summary>The recent input levels the dictation wave draws.</summary>
	public IReadOnlyList<double> Levels { get => levels; set => Set(ref levels, value); }
	IReadOnlyList<double> levels = [];

	/// <summary>Why the last dictation failed, if it did.</summary>
	public string? Error { get => error; set => Set(ref error, value); }
	string? error;

	void Refresh()
	{
		DictateCommand.RaiseCanExecuteChanged();
		TalkCommand.RaiseCanExecuteChanged();
	}
}
