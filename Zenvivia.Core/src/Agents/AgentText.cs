/*
 * Helpers for user-visible text: trimming tabs and space separators, collapsing whitespace, ASCII
 * digit checks, truncation and Russian plural choice.
 */
namespace Zenvivia.Core.Agents;

public static class AgentText
{
    /// <summary>
    /// A no-break space counts as space here because its category is SpaceSeparator, while line
    /// feeds do not.
    /// </summary>
    private static bool IsSpace(char value) =>
        value == '\t' || char.GetUnicodeCategory(value) == System.Globalization.UnicodeCategory.SpaceSeparator;

    /// <summary>Leading/trailing tabs and space separators; line feeds and other invisibles are
    /// significant and stay.</summary>
    public static string TrimmedSpaces(this string text)
    {
        int start = 0, end = text.Length;
        while (start < end && IsSpace(text[start]))
            start += 1;
        while (end > start && IsSpace(text[end - 1]))
            end -= 1;
        // When nothing was trimmed, the same instance is returned with no new string.
        return (start, end) == (0, text.Length) ? text : text[start..end];
    }

    /// <summary>Like JavaScript <c>\s</c>.</summary>
    public static string Collapsed(this string text) =>
        string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    public static bool IsAsciiDigit(char value) =>
        value >= '0' && value <= '9';

    /// <summary>
    /// An empty string gives false, so callers can parse right after this check.
    /// </summary>
    public static bool IsAsciiDigits(this string text) =>
        text.Length > 0 && text.All(IsAsciiDigit);

    /// <summary>At most <paramref name="length"/> characters.</summary>
    public static string Prefix(this string text, int length) =>
        text.Length <= length ? text : text[..length];


    /// <summary>Count noun in Russian.</summary>
    public static string PluralRu(int count, string one, string few, string many)
    {
        var lastDigit = count % 10;
        var lastTwo = count % 100;
        // Examples: 21 gives one, 11 and 12 give many, 22 gives few, 114 gives many.
        return lastDigit == 1 && lastTwo != 11 ? one :
               lastDigit is >= 2 and <= 4 && lastTwo is < 12 or > 14 ? few : many;
    }
}
