using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Local;

/// <summary>Reads and writes the JSON of the device channel and the stored files.</summary>
internal static class WireJson
{
    /// <summary>Any JSON number; null for anything else, a numeric string included.</summary>
    public static double? Number(JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.Number
            && double.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number
            : null;

    /// <summary>A number with no fractional part.</summary>
    public static long? Whole(JsonNode? node) =>
        Json.Int(node) ?? (Number(node) is { } number && number % 1 == 0 && Math.Abs(number) < 9e15 ? (long)number : null);

    /// <summary>A string holding more than white space.</summary>
    public static string? NonBlank(JsonNode? node) =>
        Json.Str(node) is { } text && !string.IsNullOrWhiteSpace(text) ? text : null;

    /// <summary>The node, or a copy of it when it already sits in another document.</summary>
    public static JsonNode? Detached(JsonNode? node) => node?.Parent is null ? node : node.DeepClone();

    public static string Text(JsonNode node) => node.ToJsonString();

    public static byte[] Bytes(JsonNode node) => Encoding.UTF8.GetBytes(node.ToJsonString());
}
