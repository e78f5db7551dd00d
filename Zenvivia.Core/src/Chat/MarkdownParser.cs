/*
 * Splits chat text into a list of MarkdownBlock values. The public Parse turns CRLF into LF, and
 * the private Parse loop tries the block kinds in a fixed order: fence, display math, heading,
 * rule, quote, list, table, and finally paragraph. Every reader takes the shared line index by ref
 * and leaves it after the lines it used. Quotes and list items gather their inner lines and pass
 * them back to the private Parse, so nesting comes from recursion. StartsBlock decides where
 * paragraphs, quotes and lazy list lines stop.
 */
namespace Zenvivia.Core.Chat;

/// Reads the text subset Venice models are asked to use.
/// It does not change the transcript.
public static class MarkdownParser
{
    /// The block structure of `text`: headings, lists, tables,
    /// quotations, code and display mathematics.
    public static IReadOnlyList<MarkdownBlock> Parse(string text)
    {
        // Only the CRLF pair is rewritten, so a lone carriage return stays inside its line.
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal)
                        .Split('\n');
        return Parse(lines);
    }

    /// <summary>
    /// Each branch must move index forward or return null without touching it, or the loop would
    /// never end. ReadParagraph always takes its first line, so the fallback always makes progress.
    /// </summary>
    private static List<MarkdownBlock> Parse(IReadOnlyList<string> lines)
    {
        var blocks = new List<MarkdownBlock>();
        var index = 0;

        while (index < lines.Count)
        {
            var line = lines[index];
            if (TextRules.IsBlank(line))
            {
                index++;
                continue;
            }

            // Fences are tried before math, so a `$$` line inside a code block stays code.
            if (Fence.Opening(line) is { } fence)
            {
                blocks.Add(ReadCode(lines, ref index, fence));
                continue;
            }

            if (ReadMath(lines, ref index) is { } math)
            {
                blocks.Add(math);
                continue;
            }

            if (ReadHeading(line) is { } heading)
            {
                blocks.Add(heading);
                index++;
                continue;
            }

            if (IsRule(line))
            {
                blocks.Add(new MarkdownBlock.Rule());
                index++;
                continue;
            }

            if (IsQuote(line))
            {
                blocks.Add(ReadQuote(lines, ref index));
                continue;
            }

            if (ListMarker.Of(line) is not null)
            {
                blocks.Add(ReadList(lines, ref index));
                continue;
            }

            if (ReadTable(lines, ref index) is { } table)
            {
                blocks.Add(table);
                continue;
            }

            blocks.Add(ReadParagraph(lines, ref index));
        }

        return blocks;
    }

    /// <summary>
    /// Counts how many copies of value follow in a row from start, returning 0 when start is at or
    /// past the end; for example Run("  ##", ' ') is 2 and Run("  ##", '#', 2) is 2.
    /// </summary>
    private static int Run(string line, char value, int start = 0)
    {
        var index = start;
        while (index < line.Length && line[index] == value)
        {
            index++;
        }
        return index - start;
    }

    private static MarkdownBlock ReadCode(IReadOnlyList<string> lines,
        ref int index, Fence fence)
    {
        // Steps past the opening fence line, which never becomes part of the body.
        index++;
        var body = new List<string>();
        var closed = false;
        while (index < lines.Count)
        {
            var raw = lines[index];
            index++;
            if (fence.Closes(raw))
            {
                closed = true;
                break;
            }

            // Removes at most as many leading spaces as the opening fence had; with a fence
            // indented by 2, "    x" becomes "  x" and " y" becomes "y".
            body.Add(raw[Math.Min(fence.Indent, Run(raw, ' '))..]);
        }

        // The language is the first word of the info string, or null when that string is empty.
        var language = fence.Info.Split(' ',
                StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        // When the input ends before a closing fence, the block holds everything up to the end and
        // closed is false.
        return new MarkdownBlock.Code(language, string.Join("\n", body), closed);
    }

    private static MarkdownBlock? ReadMath(IReadOnlyList<string> lines,
        ref int index)
    {
        var trimmed = TextRules.TrimSpaces(lines[index]);
        // Only the first opener that matches is tried: after a `$$` start, the method returns from
        // this pass whether or not it finds a closer.
        foreach (var (open, close) in new[] { ("$$", "$$"), (@"\[", @"\]") })
        {
            if (!trimmed.StartsWith(open, StringComparison.Ordinal))
            {
                continue;
            }

            var rest = trimmed[open.Length..];
            // The one-line form: "$$ a+b $$" leaves rest " a+b $$", which ends with the closer, so
            // the block is "a+b" and only one line is used.
            if (rest.EndsWith(close, StringComparison.Ordinal) &&
                (open != "$$" || rest.Length != 0))
            {
                index++;
                var inline = rest[..^close.Length];
                return new MarkdownBlock.Math(TextRules.TrimSpaces(inline));
            }

            // Any text after the opener becomes the first body line.
            var body = new List<string>();
            if (rest.Length > 0)
            {
                body.Add(rest);
            }
            // Finds the first later line whose trimmed end is the closer; for "$$", "a+b", "$$"
            // the body is "a+b" and index moves to 3. Lines in between are kept untrimmed, and
            // only the joined result is trimmed.
            for (var at = index + 1; at < lines.Count; at++)
            {
                var raw = TextRules.TrimSpaces(lines[at]);
                if (raw.EndsWith(close, StringComparison.Ordinal))
                {
                    var tail = raw[..^close.Length];
                    if (tail.Length > 0)
                    {
                        body.Add(tail);
                    }
                    index = at + 1;
                    return new MarkdownBlock.Math(string.Join("\n", body).Trim());
                }
                body.Add(lines[at]);
            }
            // Otherwise the opener remains plain text.
            return null;
        }

        // Returning null leaves index unchanged, so the caller tries the other readers on the same
        // line.
        return null;
    }

    private static MarkdownBlock? ReadHeading(string line)
    {
        // Up to three spaces of indentation are allowed, and then one to six `#` characters.
        var indent = Run(line, ' ');
        if (indent > 3)
        {
            return null;
        }
        var level = Run(line, '#', indent);
        if (level is < 1 or > 6)
        {
            return null;
        }
        var rest = line[(indent + level)..];
        // `#text` is not a heading: ATX requires a space.
        if (rest.Length > 0 && rest[0] != ' ')
        {
            return null;
        }
        var text = TextRules.TrimSpaces(rest);
        // A closing run of `#` is dropped only when a space comes before it: "Title ##" gives
        // "Title", while "C#" stays "C#".
        var end = text.Length - 1;
        while (end >= 0 && text[end] == '#')
        {
            end--;
        }
        if (end >= 0 && end < text.Length - 1 && text[end] == ' ')
        {
            text = TextRules.TrimSpaces(text[..(end + 1)]);
        }
        return new MarkdownBlock.Heading(level, text);
    }

    // WHY: A thematic break is at least three `*`, `-` or `_` with
    // nothing else in the line; four or more markers still form one.
    // It must be examined before list items, or `- - -` would open
    // or extend a list.
    private static bool IsRule(string line)
    {
        // Spaces anywhere in the line are skipped, so "* * *" counts three markers, while "*-*"
        // fails on the second character.
        var character = '\0';
        var count = 0;
        foreach (var value in line)
        {
            if (value == ' ')
            {
                continue;
            }
            if (count == 0)
            {
                if (value is not ('*' or '-' or '_'))
                {
                    return false;
                }
                character = value;
            }
            else if (value != character)
            {
                return false;
            }
            count++;
        }
        return count >= 3 && Run(line, ' ') <= 3;
    }

    private static bool IsQuote(string line)
    {
        var indent = Run(line, ' ');
        // A quote line has `>` after no more than three spaces.
        return indent <= 3 && indent < line.Length && line[indent] == '>';
    }

    private static MarkdownBlock ReadQuote(IReadOnlyList<string> lines, ref int index)
    {
        var inner = new List<string>();
        while (index < lines.Count)
        {
            var line = lines[index];
            if (IsQuote(line))
            {
                // Drops the `>` and at most one space after it, so ">  x" keeps " x".
                var body = line[(Run(line, ' ') + 1)..];
                inner.Add(body.StartsWith(' ') ? body[1..] : body);
            }
            else if (TextRules.IsBlank(line) || inner.Count == 0 || StartsBlock(line))
            {
                break;
            }
            else
            {
                // Paragraph continuation runs without the `>`.
                inner.Add(line);
            }
            index++;
        }
        // The inner lines are parsed as a full document, so a quote can hold lists, code or
        // further quotes.
        return new MarkdownBlock.Quote(Parse(inner));
    }

    private sealed record ListMarker(int Indent, int ContentIndent,
                                     int? Number, char Delimiter, string Content)
    {
        public static ListMarker? Of(string line)
        {
            var indent = Run(line, ' ');
            int width;
            int? number = null;
            char delimiter;
            // Bullets are `-`, `*` or `+` and are one character wide; otherwise an ordered marker
            // of digits followed by `.` or `)` is tried.
            if (indent < line.Length && line[indent] is '-' or '*' or '+')
            {
                width = 1;
                delimiter = line[indent];
            }
            else
            {
                var digits = 0;
                while (indent + digits < line.Length && char.IsAsciiDigit(line[indent + digits]))
                {
                    digits++;
                }
                // At most nine digits are accepted, so the int.Parse below cannot overflow.
                if (digits == 0 || digits > 9 || indent + digits >= line.Length ||
                    line[indent + digits] is not ('.' or ')'))
                {
                    return null;
                }
                width = digits + 1;
                number = int.Parse(line.AsSpan(indent, digits),
                                   System.Globalization.NumberStyles.None,
                                   System.Globalization.CultureInfo.InvariantCulture);
                delimiter = line[indent + digits];
            }

            // The marker must be followed by a space or by the end of the line, so "-x" and "1.x"
            // are not list items.
            var rest = line[(indent + width)..];
            if (rest.Length > 0 && rest[0] != ' ')
            {
                return null;
            }

            // CommonMark §5.2: up to four spaces after the marker belong
            // to the indentation; when more follow, only one counts.
            var spaces = Run(rest, ' ');
            // For "- foo" padding is 1, ContentIndent is 2 and Content is "foo"; for "10.
            // code" there are six spaces, so padding is 1, ContentIndent is 4 and Content keeps
            // five spaces.
            var padding = rest.Length == 0 ? 1 : spaces > 4 ? 1 : spaces;
            return new ListMarker(indent,
                                  indent + width + padding,
                                  number, delimiter,
                                  rest[Math.Min(padding, rest.Length)..]);
        }

        /// <summary>
        /// Items belong together only when they are both bullets or both ordered and use the same
        /// character, so "-" followed by "*", or "1." followed by "2)", starts a new list.
        /// </summary>
        public bool Continues(ListMarker other) =>
            Number.HasValue == other.Number.HasValue &&
            Delimiter == other.Delimiter;
    }

    private static MarkdownBlock ReadList(IReadOnlyList<string> lines, ref int index)
    {
        // The marker is found again here; when it is null the line is read as a paragraph.
        var first = ListMarker.Of(lines[index]);
        if (first is null)
        {
            return ReadParagraph(lines, ref index);
        }
        var items = new List<MarkdownList.Item>();

        while (index < lines.Count)
        {
            var line = lines[index];
            var marker = ListMarker.Of(line);
            // A sibling item must start at or after the first item's indent and before its content
            // column, and must be of the same kind. A line indented further is treated as content.
            if (marker is null || marker.Indent >= first.ContentIndent ||
                marker.Indent < first.Indent || !marker.Continues(first))
            {
                break;
            }

            var body = new List<string> { marker.Content };
            index++;
            while (index < lines.Count)
            {
                var next = lines[index];
                if (TextRules.IsBlank(next))
                {
                    // Blank lines belong to the item only when the item
                    // continues after them.
                    var after = NextFilledLine(lines, index + 1);
                    // The blank line is kept only when the next filled line reaches this item's
                    // content column. Otherwise index stays on the blank line, Of returns null for
                    // it in the outer loop, and the list ends there.
                    if (after is null || Run(after, ' ') < marker.ContentIndent)
                    {
                        break;
                    }
                    body.Add("");
                    index++;
                    continue;
                }

                var indent = Run(next, ' ');
                // Exactly ContentIndent characters are removed, so under "- a" (ContentIndent 2)
                // the line "  - b" becomes "- b" and is parsed as a nested list.
                if (indent >= marker.ContentIndent)
                {
                    body.Add(next[marker.ContentIndent..]);
                    index++;
                    continue;
                }
                // A lazy continuation may not open a new sibling block.
                if (ListMarker.Of(next) is not null || StartsBlock(next))
                {
                    break;
                }
                // A lazy line cannot follow a blank line inside the item.
                if (body[^1].Length == 0)
                {
                    break;
                }
                body.Add(TextRules.TrimSpaces(next));
                index++;
            }
            items.Add(ReadItem(body));
        }

        // The first item's number is kept as the list's start; it is null for bullet lists.
        return new MarkdownBlock.List(new MarkdownList(items, first.Number));
    }

    private static string? NextFilledLine(IReadOnlyList<string> lines, int start)
    {
        // Returns the first non-blank line at or after start, or null when only blank lines
        // remain.
        for (var at = start; at < lines.Count; at++)
        {
            if (!TextRules.IsBlank(lines[at]))
            {
                return lines[at];
            }
        }
        return null;
    }

    private static MarkdownList.Item ReadItem(List<string> body)
    {
        bool? task = null;
        if (body.Count > 0)
        {
            var first = body[0];
            // A task mark needs its trailing space, so "[x]" alone is ordinary text; the mark is
            // cut from the first line, and task stays null when no mark is found.
            foreach (var (mark, state) in new[] { ("[ ] ", false), ("[x] ", true), ("[X] ", true) })
            {
                if (first.StartsWith(mark, StringComparison.Ordinal))
                {
                    task = state;
                    body[0] = first[mark.Length..];
                    break;
                }
            }
        }
        return new MarkdownList.Item(Parse(body), task);
    }

    private static List<string> Cells(string line)
    {
        // One outer pipe is removed at each end unless the last one is escaped; "| a | b\|c |"
        // gives the cells "a" and "b|c".
        var text = TextRules.TrimSpaces(line);
        if (text.StartsWith('|'))
        {
            text = text[1..];
        }
        if (text.EndsWith('|') && !text.EndsWith(@"\|", StringComparison.Ordinal))
        {
            text = text[..^1];
        }

        var cells = new List<string>();
        var buffer = new System.Text.StringBuilder();
        var escaped = false;
        var inCode = false;
        foreach (var value in text)
        {
            if (escaped)
            {
                // An escaped pipe loses its backslash; any other escaped character keeps it, so
                // "\*" stays "\*".
                if (value != '|')
                {
                    buffer.Append('\\');
                }
                buffer.Append(value);
                escaped = false;
            }
            else if (value == '\\')
            {
                escaped = true;
            }
            else if (value == '`')
            {
                // A pipe between backticks does not split cells, so `a|b` stays one cell.
                inCode = !inCode;
                buffer.Append(value);
            }
            else if (value == '|' && !inCode)
            {
                cells.Add(TextRules.TrimSpaces(buffer.ToString()));
                buffer.Clear();
            }
            else
            {
                buffer.Append(value);
            }
        }
        // A backslash at the very end is kept as text.
        if (escaped)
        {
            buffer.Append('\\');
        }
        cells.Add(TextRules.TrimSpaces(buffer.ToString()));
        return cells;
    }

    private static List<MarkdownAlignment>? Alignments(string line)
    {
        // A line without a dash cannot be a delimiter row, so Cells is not run on it.
        if (!line.Contains('-'))
        {
            return null;
        }
        var result = new List<MarkdownAlignment>();
        foreach (var cell in Cells(line))
        {
            var dashes = cell.Trim(':');
            // Each cell must be dashes with optional colons at the ends; a cell made only of
            // colons, or one with other characters, rejects the whole row.
            if (dashes.Length == 0 || dashes.Any(value => value != '-'))
            {
                return null;
            }
            // ":-:" is Center, "-:" is Trailing, and both ":-" and "-" are Leading.
            result.Add((cell.StartsWith(':'), cell.EndsWith(':')) switch
            {
                (true, true) => MarkdownAlignment.Center,
                (_, true) => MarkdownAlignment.Trailing,
                _ => MarkdownAlignment.Leading
            });
        }
        return result;
    }

    private static MarkdownBlock? ReadTable(IReadOnlyList<string> lines, ref int index)
    {
        // A table needs a header line that holds a pipe, followed by a delimiter row with the same
        // number of cells.
        if (!lines[index].Contains('|') || index + 1 >= lines.Count)
        {
            return null;
        }
        var alignments = Alignments(lines[index + 1]);
        if (alignments is null)
        {
            return null;
        }
        var header = Cells(lines[index]);
        if (header.Count != alignments.Count)
        {
            return null;
        }

        var rows = new List<IReadOnlyList<string>>();
        var at = index + 2;
        for (; at < lines.Count; at++)
        {
            var line = lines[at];
            // Rows go on until a line without a pipe or a blank line. For the header "a|b", the
            // row "1|2|3" is cut to ["1","2"] and "1" is padded to ["1",""].
            if (!line.Contains('|') || TextRules.IsBlank(line))
            {
                break;
            }
            var cells = Cells(line);
            // Short rows are padded; extra ones are cut off.
            while (cells.Count < header.Count)
            {
                cells.Add("");
            }
            rows.Add(cells.Take(header.Count).ToList());
        }
        // Index moves past the last row that was read; on any rejection above it was left
        // unchanged.
        index = at;
        return new MarkdownBlock.Table(new MarkdownTable(header, alignments, rows));
    }

    /// <summary>
    /// Math openers and tables are not tested here, so they do not interrupt a paragraph through
    /// this check.
    /// </summary>
    private static bool StartsBlock(string line) =>
        Fence.Opening(line) is not null || ReadHeading(line) is not null ||
        IsRule(line) || IsQuote(line) || StartsList(line);

    // WHY: Only a non-empty item, and among ordered items only one numbered 1,
    // may interrupt a paragraph (CommonMark §5.3), otherwise lines such as
    // `42.` would become lists.
    private static bool StartsList(string line) =>
        ListMarker.Of(line) is { Content.Length: > 0 } marker &&
        (marker.Number is null or 1);

    /// <summary>
    /// The first line is always taken, even if it looks like another block, because the caller
    /// sends it here only after every other reader has refused it.
    /// </summary>
    private static MarkdownBlock ReadParagraph(IReadOnlyList<string> lines, ref int index)
    {
        var text = new List<string>();
        while (index < lines.Count)
        {
            var line = lines[index];
            if (TextRules.IsBlank(line))
            {
                break;
            }
            if (text.Count > 0)
            {
                if (StartsBlock(line))
                {
                    break;
                }
                // Stop before lines of a table that follows a paragraph.
                if (line.Contains('|') && index + 1 < lines.Count &&
                    Alignments(lines[index + 1]) is { } align &&
                    Cells(line).Count == align.Count)
                {
                    break;
                }
            }
            // Each line is trimmed of spaces, and the lines are joined with LF.
            text.Add(TextRules.TrimSpaces(line));
            index++;
        }
        return new MarkdownBlock.Paragraph(string.Join("\n", text));
    }

    private sealed record Fence(char Character, int Length, int Indent, string Info)
    {
        public static Fence? Opening(string line)
        {
            var indent = Run(line, ' ');
            // An opening fence has at most three spaces of indentation and a run of at least three
            // backticks or tildes.
            if (indent > 3 || indent >= line.Length)
            {
                return null;
            }
            var character = line[indent];
            if (character is not ('`' or '~'))
            {
                return null;
            }
            var length = Run(line, character, indent);
            if (length < 3)
            {
                return null;
            }
            var info = TextRules.TrimSpaces(line[(indent + length)..]);
            // A backtick fence whose info string holds a backtick is refused, so a line such as
            // ```a``` stays paragraph text.
            if (character == '`' && info.Contains('`'))
            {
                return null;
            }
            return new Fence(character, length, indent, info);
        }

        public bool Closes(string line)
        {
            var indent = Run(line, ' ');
            var length = Run(line, Character, indent);
            // The closing run must use the same character and be at least as long as the opener,
            // with only spaces after it; after "````" an inner "```" line stays in the body.
            return length >= Length && Run(line, ' ', indent + length) == line.Length - indent - length;
        }
    }
}
