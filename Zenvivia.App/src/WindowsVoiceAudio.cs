using System.Runtime.Versioning;
using Zenvivia.Core.Chat;

namespace Zenvivia.App.Platform;

/// <summary>
/// Windows' audio for voice input: the default microphone for dictation, and for each voice-mode
/// conversation its own microphone with the speech player. <c>post</c> runs the player's reports on
/// the UI thread.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsVoiceAudio(Action<Action> post) : IVoiceAudio
{
    private readonly WindowsMicrophone dictation = new();

    /// <summary>Takes the dispatcher's own <c>Post</c> (<c>Dispatcher.UIThread.Post</c>), at its default priority.</summary>
    public static IVoiceAudio Create(Action<Action> post) => new WindowsVoiceAudio(post);

    public IMicrophoneCapture Dictation() => dictation;

    public VoiceConversationAudio Conversation() => new(new WindowsMicrophone(), new WindowsSpeechPlayer(post));
}
