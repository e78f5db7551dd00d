/*
 * Maps the current voice phase to the caption shown in voice mode; the listening caption depends
 * on the microphone flag, and any phase not listed shows the model's error text or a fallback
 * message.
 */
using Zenvivia.Core.Chat;

namespace Zenvivia.UI.Voice;

public static class VoiceModeCaption
{
    public static string Text(VoicePhase phase, string? error, bool isMicrophoneEnabled)
        => phase switch
        {
            VoicePhase.Idle            => "",
            VoicePhase.Connecting      => "Подключаюсь…",
            VoicePhase.Listening       => isMicrophoneEnabled ? "Слушаю" : "Микрофон выключен",
            VoicePhase.Thinking        => "Думаю…",
            VoicePhase.Speaking        => "Говорю",
            _                          => error ?? "Не получилось"
        };
}
