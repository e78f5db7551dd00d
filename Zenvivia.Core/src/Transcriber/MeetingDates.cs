/*
 * Converts JSON meeting timestamps to DateTimeOffset values and formats them back as UTC ISO
 * strings. Stamp parses any text that Json.NonEmpty yields as an ISO date and hands every other
 * value to Epoch, which reads a Unix number.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Transcriber;

public static class MeetingDates {
    public static DateTimeOffset? Stamp(JsonNode? value) {
        string? text = Json.NonEmpty(value);
        return text is null ? Epoch(value) : Parse(text);
    }

    public static DateTimeOffset? Epoch(JsonNode? value) {
        // Accepts a JSON number or a numeric string parsed with the invariant culture.
        double? number = Json.Double(value) ?? (Json.Str(value) is { } text && double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed) ? parsed : null);
        if (number is not { } raw || !double.IsFinite(raw) || raw <= 0) return null;
        // Values of 1e12 or more are taken as milliseconds, smaller ones as seconds: 1700000000
        // becomes 1700000000000 ms.
        double milliseconds = raw >= 1_000_000_000_000 ? raw : raw * 1000;
        // Yields null rather than letting AddMilliseconds throw past DateTimeOffset.MaxValue.
        return milliseconds >= (DateTimeOffset.MaxValue - DateTimeOffset.UnixEpoch).TotalMilliseconds
            ? null
            : DateTimeOffset.UnixEpoch.AddMilliseconds(milliseconds);
    }

    /// <summary>
    /// A string without an offset is read as UTC.
    /// </summary>
    public static DateTimeOffset? Parse(string text) =>
        DateTimeOffset.TryParseExact(text, Formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset value)
            ? value
            : null;

    public static string Iso(DateTimeOffset moment) =>
        moment.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    private static readonly string[] Formats = ["yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"];
}
