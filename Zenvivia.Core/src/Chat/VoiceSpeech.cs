namespace Zenvivia.Core.Chat;

/// <summary>
/// One request's voice output: the daemon's synthesized audio for the answer
/// a prior reply stream carried.
/// </summary>
/// <param name="RequestId">The request whose answer was synthesized.</param>
/// <param name="Audio">The synthesized audio bytes.</param>
public sealed record VoiceSpeech(string RequestId, byte[] Audio);
