/*
 * Counts and slices strings by Unicode scalar values instead of UTF-16 units. A high surrogate
 * followed by a low one is one character, and a lone half counts as one by itself. All four
 * methods use the same pairing test, so their counts and offsets agree.
 */
namespace Zenvivia.Core.Local;

/// <summary>The one counting rule for the file preview character limit.</summary>
internal static class UnicodeText
{
    /// <summary>Unicode scalar values: a surrogate pair is one character, whatever happens to a lone half.</summary>
    public static long Count(string text)
    {
        long count = 0;
        for (var index = 0; index < text.Length; index++)
        {
            if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
            {
                index++;
            }
            count++;
        }
        return count;
    }

    /// <summary>
    /// Returns the UTF-16 index after skipping the given number of characters from start, stopping
    /// at the end; "a😀b" from 0 with 2 gives 3.
    /// </summary>
    public static int IndexAfter(string text, int start, long characters)
    {
        var index = start;
        while (characters > 0 && index < text.Length)
        {
            if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
            {
                index++;
            }
            index++;
            characters--;
        }
        return index;
    }

    public static string Prefix(string text, long characters) => text[..IndexAfter(text, 0, characters)];

    public static string Suffix(string text, long characters)
    {
        var start = text.Length;
        while (characters > 0 && start > 0)
        {
            start--;
            // Walking backwards, a complete pair is stepped over together, so the suffix never
            // begins mid-pair.
            if (char.IsLowSurrogate(text[start]) && start > 0 && char.IsHighSurrogate(text[start - 1]))
            {
                start--;
            }
            characters--;
        }
        return text[start..];
    }
}
