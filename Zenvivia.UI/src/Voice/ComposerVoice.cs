using System;
using System.Threading.Tasks;
using Zenvivia.Core.Chat;

namespace Zenvivia.UI.Voice;

/// <summary>
/// Voice input for one composer: dictation whose text is sent as the user's message, and voice
/// mode, opened over the chat and closed again.
/// </summary>
public sealed class ComposerVoice : IDisposable
{
	private readonly Func<VoiceModeModel> newVoiceMode;
	private readonly Action<string> sendDictated;
	private readonly Func<bool> voiceModeAvailable;
	private readonly Func<string> chatId;

	public ComposerVoice(DictationModel dictation, Func<VoiceModeModel> newVoiceMode, Action<string> sendDictated,
		Func<bool> voiceModeAvailable, Func<string> chatId)
	{
		Dictation = dictation;
		this.newVoiceMode = newVoiceMode;
		this.sendDictated = sendDictated;
		this.voiceModeAvailable = voiceModeAvailable;
		this.chatId = chatId;
		dictation.Changed += OnChanged;
	}

	/// <summary>Raised when the dictation moves or voice mode opens or closes.</summary>
	public event Action? Changed;

	public DictationModel Dictation { get; }

	/// <summary>The open voice mode, if any.</summary>
	public VoiceModeViewModel? VoiceMode { get; private set; }

	public bool IsVoiceModeAvailable => voiceModeAvailable();

	/// <summary>The chat the dictation started in; the text is sent only while that chat is still the open one.</summary>
	private string? dictatedIn;

	public Task StartDictationAsync()
	{
		dictatedIn = chatId();
		return Dictation.StartAsync();
	}

	/// <summary>Stops recording and sends what was said, unless it was nothing.</summary>
	public async Task FinishDictationAsync()
	{
		var text = (await Dictation.StopAsync()).Trim();
		if (text.Length > 0 && dictatedIn == chatId())
			sendDictated(text);
	}

	public void CancelDictation() => Dictation.Cancel();

	public void OpenVoiceMode()
	{
		if (VoiceMode is not null || !IsVoiceModeAvailable)
			return;
		var model = newVoiceMode();
		VoiceMode = new VoiceModeViewModel(model, CloseVoiceMode);
		model.Start();
		OnChanged();
	}

	public void CloseVoiceMode()
	{
		if (VoiceMode is not { } open)
			return;
		VoiceMode = null;
		open.Model.Stop();
		OnChanged();
	}

	public void Dispose()
	{
		Dictation.Changed -= OnChanged;
		Dictation.Cancel();
		CloseVoiceMode();
	}

	private void OnChanged() => Changed?.Invoke();
}
