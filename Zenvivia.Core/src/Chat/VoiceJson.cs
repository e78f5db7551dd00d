using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>Shared by every parser that reads a model's JSON; none of
/// them may propagate JsonException into app event handlers.</summary>
internal static class VoiceJson
{
    public static bool TryParse(string text, out JsonNode? node)
    {
        try
        {
            node = JsonNode.Parse(text);
            // A literal JSON null also returns true with a null node, so callers must check the
            // node too.
            return true;
        }
        catch (JsonException)
        {
            node = null;
            return false;
        }
    }
}
