/*
 * Decides whether a word sequence hits any keyword: an exact word, a word starting with a prefix,
 * or a run of consecutive words equal to a phrase. Words and prefixes go through ScreenText.Folded
 * once at construction and phrases through ScreenText.Words, and matching is ordinal, so callers
 * must pass words already in that form.
 */
namespace Zenvivia.Core.Screen;

/// <summary>Конфиденциальные слова в обычном виде: строгое совпадение целого слова, префиксы и словосочетания.</summary>
internal sealed class KeywordSet
{
    private readonly HashSet<string> words;
    private readonly string[] prefixes;
    private readonly IReadOnlyList<string>[] phrases;

    public KeywordSet(string[]? words = null, string[]? prefixes = null, string[]? phrases = null)
    {
        this.words = new HashSet<string>((words ?? []).Select(ScreenText.Folded), StringComparer.Ordinal);
        this.prefixes = (prefixes ?? []).Select(ScreenText.Folded).ToArray();
        this.phrases = (phrases ?? []).Select(ScreenText.Words).ToArray();
    }

    public bool Matches(IReadOnlyList<string> textWords)
    {
        foreach (var word in textWords)
        {
            if (words.Contains(word)) return true;
            foreach (var prefix in prefixes) if (word.StartsWith(prefix, StringComparison.Ordinal)) return true;
        }
        foreach (var phrase in phrases)
        {
            // An empty phrase or one longer than the text is skipped; otherwise every start is
            // tried, e.g. a 2-word phrase over 5 text words tries starts 0 to 3.
            if (phrase.Count == 0 || textWords.Count < phrase.Count) continue;
            for (var start = 0; start <= textWords.Count - phrase.Count; start++)
            {
                var found = true;
                for (var offset = 0; offset < phrase.Count && found; offset++) found = textWords[start + offset] == phrase[offset];
                if (found) return true;
            }
        }
        return false;
    }

    public bool MatchesText(string text) => Matches(ScreenText.Words(text));
}
