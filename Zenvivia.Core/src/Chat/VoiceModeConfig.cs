using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>
/// How the daemon voice-mode endpoints are wired up, as read from the
/// daemon's voice-mode configuration.
/// </summary>
/// <param name="IsEnabled">
/// Whether the daemon exposes the voice-mode endpoints at all.
/// </param>
/// <param name="IsSessionBroken">
/// The daemon handed back a Session Id without a Grant, so no session can be
/// connected to.
/// </param>
public sealed record VoiceModeConfig(
    bool IsEnabled,
    string Greeting = "",
    string About = "",
    string Model = "",
    VoiceSession? Session = null,
    bool IsSessionBroken = false)
{
	/// <summary>
	/// A field that reads as null falls back to false or an empty string rather than failing.
	/// </summary>
	internal static VoiceModeConfig FromJson(JsonNode? json)
	{
		var sessionId = JsonReading.NonBlank(Json.At(json, "session_id"));
		var grant = JsonReading.NonBlank(Json.At(json, "grant"));

		// A session exists only when both id and grant are present. An id without a grant is
		// flagged broken, and a grant without an id yields neither.
		return new VoiceModeConfig(
			IsEnabled: Json.Bool(Json.At(json, "enabled")) ?? false,
			Greeting: Json.Str(Json.At(json, "greeting")) ?? "",
			About: Json.Str(Json.At(json, "about")) ?? "",
			Model: Json.Str(Json.At(json, "model")) ?? "",
			Session: sessionId is not null && grant is not null ? new VoiceSession(sessionId, grant) : null,
			IsSessionBroken: sessionId is not null && grant is null);
	}
}

/// <summary>
/// A handed-back voice-mode session: a pinned API Session id plus the
/// Grant that authorises a connection to it.
/// </summary>
public sealed record VoiceSession(string Id, string Grant);
