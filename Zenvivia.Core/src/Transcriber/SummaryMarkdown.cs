namespace Zenvivia.Core.Transcriber;

using Zenvivia.Core.Chat;

/// <summary>Summary block kind.</summary>
public abstract record SummaryBlock
{
    // Tagged arrangement keeps the rendered summary comparable exactly.
    /// <summary>Heading block.</summary>
    public sealed record Heading(int Level, string Text) : SummaryBlock;

    // Paragraph text retains its existing line breaks.
    /// <summary>Paragraph block.</summary>
    public sealed record Paragraph(string Text) : SummaryBlock;

    // A marker cannot reveal whether it came from a star or parenthesis.
    /// <summary>List item block.</summary>
    public sealed record Item(int Level, string Marker, string Text) : SummaryBlock;

    /// <summary>Block quotation.</summary>
    public sealed record Quote(string Text) : SummaryBlock;

    // The fence lines themselves are not part of the code text.
    /// <summary>Code block.</summary>
    public sealed record Code(string Text) : SummaryBlock;

    // A rule has no content of its own.
    /// <summary>Horizontal rule.</summary>
    public sealed record Rule : SummaryBlock;

    // A row is a content sequence under the enclosing table value.
    /// <summary>Pipe table.</summary>
    public sealed record Table(ValueArray<ValueArray<string>> Rows) : SummaryBlock;
}

// Meeting summaries use this small block vocabulary. The parser remains
// deliberately narrower than full Markdown, and every block owns its text as
// a value, so two parses of the same summary are equal.
/// <summary>Minimal Markdown block parser that tightens model prose into display blocks.</summary>
public static class SummaryMarkdown
{
    /// <summary>Parse Markdown blocks in source order.</summary>
    public static IReadOnlyList<SummaryBlock> Blocks(string text)
    {
        var blocks = new List<SummaryBlock>();
        var paragraph = new List<string>();
        var code = (List<string>?)null;
        var table = new List<ValueArray<string>>();

        void Flush()
        {
            if (paragraph.Count > 0)
            {
                blocks.Add(new SummaryBlock.Paragraph(string.Join('\n', paragraph)));
                paragraph.Clear();
            }
            if (table.Count > 0)
            {
                // The spread copies the rows, so the Clear below leaves the block intact.
                var rows = ValueArray.Create<ValueArray<string>>([.. table]);
                blocks.Add(new SummaryBlock.Table(rows));
                table.Clear();
            }
        }

        // Turning CRLF into LF first means splitting on '\n' yields each line exactly once.
        foreach (var line in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var clean = TextRules.TrimSpaces(line);
            if (clean.StartsWith("```", StringComparison.Ordinal))
            {
                if (code != null)
                {
                    blocks.Add(new SummaryBlock.Code(string.Join('\n', code)));
                    code = null;
                }
                else
                {
                    Flush();
                    code = [];
                }
                continue;
            }
            if (code != null)
            {
                // Fenced lines keep the raw line, so indentation inside code survives.
                code.Add(line);
                continue;
            }
            if (clean.Length == 0)
            {
                Flush();
                continue;
            }
            if (clean.Length > 1 && clean.StartsWith('|') && clean.EndsWith('|'))
            {
                // Only a pending paragraph is flushed; consecutive pipe rows keep adding to one
                // table.
                if (paragraph.Count > 0) Flush();
                var cells = ValueArray.Create<string>(clean[1..^1].Split('|').Select(cell => TextRules.TrimSpaces(cell)).ToArray());
                // A separator row such as "---" or ":-:" is dropped, so a table made only of
                // separators produces no block.
                if (!cells.All(cell => cell.Length > 0 && cell.All(letter => letter == '-' || letter == ':'))) table.Add(cells);
                continue;
            }
            // Order matters: "- - -" becomes a rule because the rule check runs before the list
            // item check.
            if (Heading(clean) is { } heading)
            {
                Flush();
                blocks.Add(heading);
            }
            else if (IsRule(clean))
            {
                Flush();
                blocks.Add(new SummaryBlock.Rule());
            }
            else if (Item(line) is { } item)
            {
                Flush();
                blocks.Add(item);
            }
            else if (clean.StartsWith('>'))
            {
                Flush();
                // Only one '>' is stripped, so ">> x" keeps "> x".
                var quote = TextRules.TrimSpaces(clean[1..]);
                blocks.Add(new SummaryBlock.Quote(quote));
            }
            else
            {
                // A prose line ends an open table before the paragraph starts.
                if (table.Count > 0) Flush();
                paragraph.Add(clean);
            }
        }

        // An unclosed fence still emits its lines as code at the end of the text.
        if (code != null) blocks.Add(new SummaryBlock.Code(string.Join('\n', code)));
        Flush();

        return blocks;
    }

    // Heading levels outside the compact range revert to paragraphs.
    private static SummaryBlock? Heading(string line)
    {
        var level = line.TakeWhile(letter => letter == '#').Count();
        // "#" alone, "#Title" and seven hashes are rejected and fall through as other blocks.
        if (level is < 1 or > 6 || level >= line.Length || line[level] != ' ') return null;
        return new SummaryBlock.Heading(level, TextRules.TrimSpaces(line[level..]));
    }

    // Keep the classic three-marker spelling. Requiring a single repeated
    // marker character keeps mixed horizontal punctuation literal.
    private static bool IsRule(string line) => line.Length >= 3 && line.All(letter => letter == ' ' || letter == '*' || letter == '-' || letter == '_') && line.Where(letter => letter != ' ').Distinct().Count() == 1;

    // Every two columns of indentation add one nesting level; a tab counts as four.
    private static SummaryBlock? Item(string raw)
    {
        var padding = raw.TakeWhile(letter => letter == '\t' || letter == ' ').Sum(letter => letter == '\t' ? 4 : 1);
        var clean = TextRules.TrimSpaces(raw);
        // Four spaces or one tab give level 2; three spaces give level 1.
        var level = padding / 2;
        if (clean.Length > 1 && clean[0] is '*' or '-' or '+' && clean[1] == ' ') return new SummaryBlock.Item(level, "•", TextRules.TrimSpaces(clean[2..]));
        var digits = clean.TakeWhile(char.IsDigit).Count();
        // At most three digits, so "1000. x" stays a paragraph; "12) x" gets the marker "12.".
        if (digits is >= 1 and <= 3 && clean.Length > digits + 1 && clean[digits] is ')' or '.' && clean[digits + 1] == ' ') return new SummaryBlock.Item(level, clean[..digits] + ".", TextRules.TrimSpaces(clean[(digits + 2)..]));
        return null;
    }
}
