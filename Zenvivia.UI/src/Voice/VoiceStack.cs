using System;
using Zenvivia.Core;
using Zenvivia.Core.Chat;

namespace Zenvivia.UI.Voice;

/// <summary>
/// The services and audio voice input runs on: dictation and voice mode over the signed-in client,
/// and the device's audio. <see cref="Compose"/> joins them to one composer.
/// </summary>
public sealed record VoiceStack(IDictationService Dictation, IVoiceModeService VoiceMode, IVoiceAudio Audio)
{
	/// <summary>Speech goes through the responder, so its request ids come back for the next request.</summary>
	public static VoiceStack Over(ApiClient api, IAccessTokenProvider tokens, IVoiceAudio audio, ApiResponder respond) =>
		new(new DictationService(api, tokens), new VoiceModeService(api, respond), audio);

	public ComposerVoice Compose(Action<string> sendDictated, Func<bool> voiceModeAvailable, Func<string> chatId, Action refreshChats) =>
		new(new DictationModel(Dictation, Audio.Dictation()),
			() =>
			{
				var call = Audio.Conversation();
				return new VoiceModeModel(VoiceMode, call.Microphone, call.Player, refreshChats);
			},
			sendDictated, voiceModeAvailable, chatId);
}
