namespace Zenvivia.Core.Chat;

/// A device's whole audio capability in one bundle: the dictation microphone and the conversation call.
public interface IVoiceAudio
{
    /// The dictation microphone.
    IMicrophoneCapture Dictation();

    /// The conversation audio.
    VoiceConversationAudio Conversation();
}
