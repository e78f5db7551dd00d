using System.Text.Json;

namespace Zenvivia.Core.Chat;

/// Reads the values a voice directive carries.
internal static class VoiceAction
{
    /// The kind itself when it is a number, otherwise null.
    public static JsonValueKind? Num(JsonValueKind kind) => kind == JsonValueKind.Number ? kind : null;
}
