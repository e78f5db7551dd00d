using System.Text;

namespace Zenvivia.UI.Chat;

/// <summary>One styled stretch of message text.</summary>
internal sealed record InlineRun(
    string Text,
    bool Bold = false,
    bool Italic = false,
    bool Strike = false,
    bool Code = false,
    string? Link = null);

/// <summary>
/// Inline markdown for chat messages: emphasis and links. Deliberately small
/// and zero-dependency. It turns runs of text into styled
/// <see cref="InlineRun"/>s, which the chat view can lay out against its own
/// theme brushes and sizes, where a markdown widget would replace exactly what
/// this control exists to choose. Code spans stay literal inside emphasis,
/// per CommonMark.
/// </summary>
internal static class InlineMarkdown
{
    /// <summary>The inline markup as styled, merged runs in text order.</summary>
    public static IReadOnlyList<InlineRun> Parse(string text)
    {
        var runs = new List<InlineRun>();
        Parse(text, new("", false, false, false, false), runs);
        return Merge(runs);
    }

    private static void Parse(string text, InlineRun style, List<InlineRun> runs)
    {
        var plain = new StringBuilder();
        var index = 0;
        while (index < text.Length)
        {
            // Only characters IsMark accepts can be escaped. A backslash before any other
            // character stays literal.
            if (text[index] == '\\' && index + 1 < text.Length && IsMark(text[index + 1]))
            {
                plain.Append(text[index + 1]); // an escaped mark is its literal symbol
                index += 2;
                continue;
            }
            var end = text[index] switch
            {
                '`' => Code(text, index, style, runs, plain),
                '*' or '_' => Emphasis(text, index, style, runs, plain),
                '~' => Span(text, index, 2, style, style with { Strike = true }, runs, plain),
                '[' => Link(text, index, index, style, runs, plain),
                '!' when index + 1 < text.Length && text[index + 1] == '[' =>
                    Link(text, index + 1, index, style, runs, plain),
                '<' => AutoLink(text, index, style, runs, plain),
                _ => -1,
            };
            // Handlers return -1 when no markup starts here, and the character then becomes plain
            // text.
            if (end > index)
                index = end;
            else
            {
                plain.Append(text[index]);
                index++;
            }
        }
        Flush(plain, style, runs);
    }

    private static void Flush(StringBuilder plain, InlineRun style, List<InlineRun> runs)
    {
        if (plain.Length == 0)
            return;
        runs.Add(style with { Text = plain.ToString() });
        plain.Clear();
    }

    private static int Code(
        string text, int start, InlineRun style, List<InlineRun> runs, StringBuilder plain)
    {
        var ticks = RunLength(text, start);
        for (var index = start + ticks; index < text.Length; index++)
        {
            if (text[index] != '`')
                continue;
            var count = RunLength(text, index);
            if (count != ticks)
            {
                // Skipping the rest of a run of a different length keeps its backticks from being
                // counted again: in "`a``b`" the "``" is passed over whole, and the span closes on
                // the last backtick as "a``b".
                index += count - 1;
                continue; // a run of different length stays inside
            }
            var content = text[(start + ticks)..index];
            // One space on each side is removed, so code can start on a backtick.
            if (content.Length > 2 && content[0] == ' ' && content[^1] == ' '
                && content.Trim().Length > 0)
                content = content[1..^1];
            Flush(plain, style, runs);
            runs.Add(style with { Text = content, Code = true });
            return index + ticks;
        }
        // An unmatched opener stays literal as a whole, so in "``a`" its second backtick cannot
        // pair with the last one.
        plain.Append('`', ticks);
        return start + ticks;
    }

    private static int Emphasis(
        string text, int start, InlineRun style, List<InlineRun> runs, StringBuilder plain)
    {
        if (RunLength(text, start) >= 2)
        {
            // Strong is tried first. When it finds no closer, a single mark is tried instead, so
            // "**a*" becomes an italic "*a".
            var strong = Span(text, start, 2, style, style with { Bold = true }, runs, plain);
            if (strong > start)
                return strong;
        }
        return Span(text, start, 1, style, style with { Italic = true }, runs, plain);
    }

    /// <summary>A run of <paramref name="size"/> marks carrying
    /// <paramref name="inner"/> until a matching run, or -1.</summary>
    private static int Span(
        string text, int start, int size, InlineRun style, InlineRun inner,
        List<InlineRun> runs, StringBuilder plain)
    {
        var marker = text[start];
        // A single "~" is never strikethrough and stays literal.
        if (RunLength(text, start) < size)
            return -1;
        var contentStart = start + size;
        if (contentStart >= text.Length || char.IsWhiteSpace(text[contentStart]))
            return -1; // an opener must be followed by content
        if (marker == '_' && start > 0 && char.IsLetterOrDigit(text[start - 1]))
            return -1; // intra-word underscores are not emphasis
        for (var index = contentStart; index < text.Length;)
        {
            if (text[index] == '\\')
            {
                // The escaped character is skipped whole, so an escaped mark never closes the
                // span.
                index += 2;
                continue;
            }
            if (text[index] == '`')
            {
                var ticks = RunLength(text, index);
                var close = text.IndexOf(new string('`', ticks), index + ticks, StringComparison.Ordinal);
                // An unclosed code span skips only its backticks, so marks after it can still
                // close.
                index = close < 0 ? index + ticks : close + ticks;
                continue; // marks inside a code span do not close
            }
            if (text[index] != marker)
            {
                index++;
                continue;
            }
            var count = RunLength(text, index);
            // In "*a **b** c*" the bold pair is passed over and the italic closes at the last
            // mark.
            if (size == 1 && count == 2)
            {
                // A stray double run does not close a single, and is skipped so
                // one of its marks can still open a nested run.
                var other = text.IndexOf(new string(marker, 2), index + 2, StringComparison.Ordinal);
                index = other < 0 ? index + 2 : other + 2;
                continue;
            }
            // The closer takes the last size marks of its run, so extra leading marks stay in the
            // content: "**a***" gives a bold "a*".
            var closeStart = index + count - size;
            var closeEnd = closeStart + size;
            // A closer must follow non-whitespace and leave some content. An underscore closer
            // also must not be followed by a letter or digit.
            var valid = count >= size
                && closeStart > contentStart
                && (!char.IsWhiteSpace(text[index - 1])
                    && (marker != '_' || closeEnd >= text.Length
                        || !char.IsLetterOrDigit(text[closeEnd])));
            if (!valid)
            {
                index += count;
                continue;
            }
            Flush(plain, style, runs);
            // The inner style is derived from the outer one, so nested marks add up: bold inside
            // italic carries both.
            Parse(text[contentStart..closeStart], inner, runs);
            return closeEnd;
        }
        return -1;
    }

    /// <summary>A link over <paramref name="bracket"/>: linked text for
    /// <c>[text](url)</c>, the literal source for
    /// <c>[reference]</c> and unfinished brackets. <paramref name="start"/> is
    /// where an image's literal source begins, before the <c>!</c>.</summary>
    private static int Link(
        string text, int bracket, int start, InlineRun style, List<InlineRun> runs,
        StringBuilder plain)
    {
        var textEnd = Matching(text, bracket, '[', ']');
        // The URL must follow "]" directly, so "[ref]" and "[a] (b)" return -1 and stay literal.
        if (textEnd < 0 || textEnd + 1 >= text.Length || text[textEnd + 1] != '(')
            return -1;
        var urlEnd = Matching(text, textEnd + 1, '(', ')');
        if (urlEnd < 0)
            return -1;
        var url = text[(textEnd + 2)..urlEnd].Trim();
        // Anything after the first whitespace is taken as a title, so 'u "t"' keeps only "u".
        var title = url.IndexOfAny([' ', '\t', '\n']);
        if (title > 0)
            url = url[..title]; // drop the title
        // Any number of angle brackets is stripped from both ends. An empty result leaves the
        // whole source literal.
        url = url.Trim('<', '>');
        if (url.Length == 0)
            return -1;
        Flush(plain, style, runs);
        // The link text is parsed with the URL set, so emphasis inside it keeps the link.
        Parse(text[(bracket + 1)..textEnd], style with { Link = url }, runs);
        return urlEnd + 1;
    }

    private static int AutoLink(
        string text, int start, InlineRun style, List<InlineRun> runs, StringBuilder plain)
    {
        var close = text.IndexOf('>', start + 1);
        if (close < 0)
            return -1;
        var url = text[(start + 1)..close];
        // Only http, https and mailto targets without whitespace count, so "<b>" stays literal.
        if (!(url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            || url.Any(char.IsWhiteSpace))
            return -1;
        Flush(plain, style, runs);
        runs.Add(style with { Text = url, Link = url });
        return close + 1;
    }

    /// <summary>The offset of the bracket closing the one at
    /// <paramref name="open"/>, honouring nesting and escapes.</summary>
    private static int Matching(string text, int open, char opening, char closing)
    {
        var depth = 0;
        // The opening bracket itself raises depth to one, and nested pairs such as parentheses
        // inside a URL balance out.
        for (var index = open; index < text.Length; index++)
        {
            // An escaped bracket is skipped, so "\]" does not close.
            if (text[index] == '\\')
                index++;
            else if (text[index] == opening)
                depth++;
            else if (text[index] == closing && --depth == 0)
                return index;
        }
        return -1;
    }

    private static int RunLength(string text, int start)
    {
        var end = start;
        while (end < text.Length && text[end] == text[start])
            end++;
        return end - start;
    }

    private static bool IsMark(char symbol) =>
        @"\`*_{}[]()<>#+-.!|~".Contains(symbol);

    /// <summary>Adjacent runs with one style are one run: <c>***x***</c>
    /// expands into a bold, italic and combined sequence, which must stay one
    /// run both for the tree and for a variation selector to belong to it.</summary>
    private static IReadOnlyList<InlineRun> Merge(List<InlineRun> runs)
    {
        var merged = new List<InlineRun>();
        foreach (var run in runs)
        {
            // Empty runs are dropped so they cannot keep two equal neighbours apart.
            if (run.Text.Length == 0)
                continue;
            // Runs are compared with their text blanked, so record equality covers every style
            // field at once.
            if (merged.Count > 0 && merged[^1] with { Text = "" } == run with { Text = "" })
                merged[^1] = merged[^1] with { Text = merged[^1].Text + run.Text };
            else
                merged.Add(run);
        }
        return merged;
    }
}
