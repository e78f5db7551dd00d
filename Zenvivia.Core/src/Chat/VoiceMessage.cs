namespace Zenvivia.Core.Chat;

/// <summary>
/// A voice-mode role.
/// </summary>
/// <remarks>
/// Deliberately has no notion of siblings or position: the client chooses
/// every role rather than the server inferring one.
/// </remarks>
public enum VoiceRole
{
	/// <summary>
	/// Members take implicit values 0, 1, 2, so reordering them changes those values.
	/// </summary>
	User,
	System,
	Assistant
}

/// <summary>
/// One message in a voice-reply request.
/// </summary>
public sealed record VoiceMessage(VoiceRole Role, string Content);
