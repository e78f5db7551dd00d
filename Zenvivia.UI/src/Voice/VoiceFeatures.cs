using System;
using Zenvivia.UI.Shell;

namespace Zenvivia.UI.Voice;

/// <summary>
/// Joins a composer's voice to the shell: the composer's buttons start and finish dictation or
/// open voice mode, and what the dictation and voice mode do shows in the composer and the shell.
/// </summary>
public sealed class VoiceFeatures : IDisposable
{
	private readonly ShellViewModel shell;
	private readonly ComposerVoice voice;

	public VoiceFeatures(ShellViewModel shell, ComposerVoice voice)
	{
		this.shell = shell;
		this.voice = voice;
		shell.Composer.Voice.DictateRequested += OnDictate;
		shell.Composer.Voice.TalkRequested += voice.OpenVoiceMode;
		voice.Changed += Sync;
		Sync();
	}

	/// <summary>Brings the composer and the shell in step with the voice.</summary>
	public void Sync()
	{
		var state = shell.Composer.Voice;
		state.IsRecording = voice.Dictation.IsRecording;
		state.IsProcessing = voice.Dictation.IsProcessing;
		state.Levels = [.. voice.Dictation.Levels];
		state.Error = voice.Dictation.Error;
		shell.Composer.IsDictationAvailable = true;
		shell.Composer.IsVoiceModeAvailable = voice.IsVoiceModeAvailable;
		shell.VoiceMode = voice.VoiceMode;
	}

	private void OnDictate()
	{
		if (voice.Dictation.IsRecording)
			_ = voice.FinishDictationAsync();
		else
			_ = voice.StartDictationAsync();
	}

	public void Dispose()
	{
		shell.Composer.Voice.DictateRequested -= OnDictate;
		shell.Composer.Voice.TalkRequested -= voice.OpenVoiceMode;
		voice.Changed -= Sync;
		voice.Dispose();
	}
}
