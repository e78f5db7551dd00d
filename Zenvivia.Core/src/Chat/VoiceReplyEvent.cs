namespace Zenvivia.Core.Chat;

/// <summary>
/// One event on a voice-reply stream — either answer text as the model
/// produces it, or the terminal event closing the stream.
/// </summary>
/// <remarks>
/// Matches on an epoch's events are exhaustive over exactly these cases
/// (conceptually a closed sum type), the same contract as
/// <see cref="ChatEvent"/>.
/// </remarks>
public abstract record VoiceReplyEvent
{
	/// <summary>
	/// One piece of the answer as the model produces it. A stream is an
	/// ordered run of these, concatenable into the whole answer.
	/// </summary>
	/// <param name="Text">The piece of answer text.</param>
	public sealed record Delta(string Text) : VoiceReplyEvent;

	/// <summary>
	/// The terminal event of an epoch: the whole answer has been produced,
	/// and the epoch contains no further events.
	/// </summary>
	public sealed record Done : VoiceReplyEvent;
}

/// <summary>
/// Why a voice-reply request could not complete. The daemon may carry no
/// reason, so there is deliberately no structured code to dispatch on —
/// unlike <see cref="ChatRequestException"/>.
/// </summary>
/// <param name="message">
/// The daemon's own message, surfaced verbatim.
/// </param>
public sealed class VoiceReplyException(string message) : Exception(message);
