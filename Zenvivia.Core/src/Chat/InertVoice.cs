/*
 * Stands in for both the dictation and voice-mode services without doing any voice work.
 * Voice-mode calls finish at once with empty or default results, and the reply stream yields
 * nothing. Dictation config, stream opening and speech synthesis instead return already-faulted
 * tasks carrying ApiException.Malformed.
 */
namespace Zenvivia.Core.Chat;

/// <summary>Default voice service for callers that will never speak.</summary>
internal sealed class InertVoice : IDictationService, IVoiceModeService
{
    /// <summary>
    /// The task faults instead of returning a config, so the exception surfaces only when the
    /// caller awaits it.
    /// </summary>
    Task<DictationConfig> IDictationService.ConfigAsync(CancellationToken cancellation) => Task.FromException<DictationConfig>(ApiException.Malformed());
    public Task<ISpeechSocket?> OpenStreamAsync(CancellationToken cancellation = default) => Task.FromException<ISpeechSocket?>(ApiException.Malformed());
    /// <summary>
    /// Returns an empty transcript rather than failing, whatever the audio.
    /// </summary>
    public Task<string> TranscribeAsync(byte[] wav, CancellationToken cancellation = default) => Task.FromResult("");

    Task<VoiceModeConfig> IVoiceModeService.ConfigAsync(CancellationToken cancellation) => Task.FromResult(new VoiceModeConfig(false, "", "", "", null, false));
    public Task StartSessionAsync(VoiceSession session, CancellationToken cancellation = default) => Task.CompletedTask;
    public Task<string> SaveLocalTurnAsync(VoiceSession session, string turnId, string utterance, VoiceLocalEvent localEvent, CancellationToken cancellation = default) => Task.FromResult("");
    /// <summary>
    /// The yield break makes this an empty sequence, so enumeration ends at once.
    /// </summary>
    public async IAsyncEnumerable<VoiceReplyEvent> ReplyAsync(IReadOnlyList<VoiceMessage> messages, VoiceSession session, string turnId, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellation = default) { await Task.CompletedTask; yield break; }
    public Task<VoiceSpeech> SpeechAsync(string text, string previousText, IReadOnlyList<string> previousRequestIds, CancellationToken cancellation = default) => Task.FromException<VoiceSpeech>(ApiException.Malformed());
}
