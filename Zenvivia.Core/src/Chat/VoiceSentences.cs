/*
 * Turns streamed assistant text into speakable sentences and chunks, and strips markdown for
 * speech. All counting and cutting is done on text elements from StringInfo, so surrogate pairs
 * and combining sequences are never split. TakeComplete is fed a growing buffer and returns
 * finished sentences plus the unconsumed tail. Chunks groups whole text into pieces that reach at
 * least 90 elements for the first and 320 for later ones, cut at sentence ends.
 */
namespace Zenvivia.Core.Chat;

using System.Text.RegularExpressions;

public static class VoiceSentences
{
    /// <summary>
    /// A candidate shorter than this is not emitted. Its start is kept, so it merges into the next
    /// sentence.
    /// </summary>
    internal const int MinSentenceCharacters = 12;
    internal const int FirstChunkCharacters = 90;
    internal const int ChunkCharacters = 320;

    private static readonly HashSet<string> Terminators = [".", "!", "?", "…", "\n"];
    /// <summary>
    /// Order matters. Code fences go before single backticks, and links become their text before
    /// bare URLs are replaced by a fixed spoken word. Whitespace is collapsed before spaces ahead
    /// of punctuation are removed.
    /// </summary>
    private static readonly (Regex Pattern, string Replacement)[] Cleanups =
    [
        (new Regex("```[\\s\\S]*?```", RegexOptions.CultureInvariant), " "),
        (new Regex("[*_`#>|]", RegexOptions.CultureInvariant), " "),
        (new Regex("\\[([^\\]]+)\\]\\([^)]+\\)", RegexOptions.CultureInvariant), "$1"),
        (new Regex("https?://\\S+", RegexOptions.CultureInvariant), " ссылка "),
        (new Regex("\\s+", RegexOptions.CultureInvariant), " "),
        (new Regex("\\s+([,.;:!?…])", RegexOptions.CultureInvariant), "$1"),
    ];

    public static (IReadOnlyList<string> Sentences, string Remainder) TakeComplete(string buffer)
    {
        List<string> characters = Characters(buffer);
        List<(string Sentence, int End)> ready = Sentences(characters);
        // Ends at the last emitted sentence; with none, 0 leaves the whole buffer as the
        // remainder.
        int consumed = ready.Count > 0 ? ready[^1].End : 0;
        List<string> sentences = [];
        sentences.AddRange(ready.Select(static sentence => sentence.Sentence));
        return (ValueList.From(sentences), string.Concat(characters.Skip(consumed)));
    }

    private static List<(string Sentence, int End)> Sentences(IReadOnlyList<string> characters)
    {
        List<(string, int)> output = [];
        int start = 0;
        for (int index = 0; index < characters.Count; index++)
        {
            if (!Terminators.Contains(characters[index]))
            {
                continue;
            }
            string? next = index + 1 < characters.Count ? characters[index + 1] : null;
            // Punctuation ends a sentence only before a space, a newline or the end of text, so
            // "3.14" is not split; a newline always qualifies.
            if (characters[index] != "\n" && next != null && next is not (" " or "\n"))
            {
                continue;
            }
            // Example: "Ok. Fine, thanks." gives "Ok." at the first period, only 3 elements, so
            // start stays at 0. The second period then yields the whole 17-element text.
            string sentence = string.Concat(characters.Skip(start).Take(index - start + 1)).Trim();
            if (Length(sentence) >= MinSentenceCharacters)
            {
                output.Add((sentence, index + 1));
                start = index + 1;
            }
        }
        return output;
    }

    public static IReadOnlyList<string> Chunks(string text)
    {
        List<string> characters = Characters(text);
        List<string> output = [];
        // Loops until only whitespace remains.
        while (string.Concat(characters).Trim().Length > 0)
        {
            int minimum = output.Count == 0 ? FirstChunkCharacters : ChunkCharacters;
            string chunk = "";
            int end = characters.Count;
            // Sentences are appended until the chunk reaches the minimum. If they run out first,
            // any tail after the last sentence is left for the next pass.
            foreach (var sentence in Sentences(characters))
            {
                chunk = chunk.Length == 0 ? sentence.Sentence : chunk + " " + sentence.Sentence;
                end = sentence.End;
                if (Length(chunk) >= minimum)
                {
                    break;
                }
            }
            // No complete sentence qualified, such as a tail without a terminator or one under 12
            // elements. The whole rest becomes one chunk, which ends the loop.
            if (chunk.Length == 0)
            {
                chunk = string.Concat(characters).Trim();
                end = characters.Count;
            }
            output.Add(chunk);
            characters = characters.GetRange(end, characters.Count - end);
        }
        return output;
    }

    public static string CleanForSpeech(string text)
    {
        string output = text;
        foreach (var cleanup in Cleanups)
        {
            output = cleanup.Pattern.Replace(output, cleanup.Replacement);
        }
        return output.Trim();
    }

    /// <summary>
    /// Counts text elements, not UTF-16 code units.
    /// </summary>
    internal static int Length(string text) => new System.Globalization.StringInfo(text).LengthInTextElements;

    internal static string Suffix(string text, int count)
    {
        // A UTF-16 length within count means the element count is too, so the text is returned
        // whole without splitting.
        if (text.Length <= count)
        {
            return text;
        }
        List<string> characters = Characters(text);
        // Returns the last count text elements.
        return characters.Count > count ? string.Concat(characters.Skip(characters.Count - count)) : text;
    }

    private static List<string> Characters(string text)
    {
        List<string> output = new(text.Length);
        var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            output.Add(enumerator.GetTextElement());
        }
        return output;
    }
}
