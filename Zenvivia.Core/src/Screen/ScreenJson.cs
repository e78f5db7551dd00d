/*
 * Helpers that check JSON nodes by their JSON kind and turn screen geometry into compact
 * invariant-culture text. A non-string or non-boolean node gives false, and anything other than a
 * finite number gives null.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Screen;

internal static class ScreenJson
{
    public static bool IsString(JsonNode node) => node is JsonValue value &&
                                                  value.GetValueKind() == JsonValueKind.String;

    public static bool IsBool(JsonNode node) => node is JsonValue value &&
                                                value.GetValueKind() is JsonValueKind.True or JsonValueKind.False;

    public static double? Number(JsonNode node)
    {
        if (node is not JsonValue value || value.GetValueKind() != JsonValueKind.Number) return null;
        // If direct conversion fails, the raw JSON text is parsed instead. A number too large for
        // double parses as infinity and is then rejected below.
        if (!value.TryGetValue(out double number)
            && !double.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            return null;
        return double.IsFinite(number) ? number : null;
    }

    /// <summary>
    /// The cast truncates toward zero: 3.9 gives "3" and -3.9 gives "-3".
    /// </summary>
    public static string Whole(double value) => ((long)value).ToString(CultureInfo.InvariantCulture);

    public static string Box(ScreenRect rect)
    {
        // Snapping outward first keeps fractional edges covered. X 1.5 with width 2 becomes "1"
        // with width "3", because the right edge 3.5 rounds up to 4.
        var r = rect.Integral;
        return $"[{Whole(r.MinX)},{Whole(r.MinY)},{Whole(r.Width)},{Whole(r.Height)}]";
    }
}
