using System.Globalization;

namespace Zenvivia.Core.Agents;

/// <summary>Shared presentation rules for agent screens.</summary>
public static class AgentFormat
{
    /// <summary>
    /// No-break space groups digits in threes with a decimal comma, so a number never wraps
    /// mid-value. Number(1234567) gives "1 234 567". Midpoint rounding goes to even, so 2.5 with no
    /// fraction digits shows as 2.
    /// </summary>
    private static readonly NumberFormatInfo Russian =
        new() { NumberGroupSeparator = "\u00a0", NumberDecimalSeparator = ",", NumberGroupSizes = [3] };

    /// <summary>Formats an optional moment for the account time zone.</summary>
    public static string DateTime(DateTimeOffset? date, TimeZoneInfo? timeZone = null) =>
        date is { } value
            ? TimeZoneInfo.ConvertTime(value, timeZone ?? TimeZoneInfo.Local).ToString(
                "dd.MM, HH:mm", CultureInfo.InvariantCulture)
            : "—";

    /// <summary>Formats a count with the same rounding as the SwiftUI controls.</summary>
    public static string Number(double value, int fractionDigits = 0) =>
        Math.Round(value, fractionDigits, MidpointRounding.ToEven).ToString(
            "#,##0." + new string('#', fractionDigits), Russian);

    /// <summary>The safest user-facing error description.</summary>
    public static string Message(Exception error, string fallback) =>
        error is ApiException api
            ? api.Server is { } server
                ? server.Message == ServerRefusal.Fallback(server.Status)
                    ? fallback
                    : server.Message
                : api.Message
            : fallback;
}
