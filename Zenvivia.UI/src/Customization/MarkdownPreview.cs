/*
 * Turns a markdown string into a vertical stack of Avalonia controls. Blocks scans the text line
 * by line into typed block records, and Create maps each record through View to a control suited
 * to its kind. Inside each block, InlineMarkdown.Parse splits emphasis into runs, which become
 * styled Run elements. Colors and fonts are looked up as named resources through the Ui helpers
 * rather than set as fixed values.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Chat;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Customization;

/// <summary>Renders markdown through Avalonia's styled text controls rather than exposing source.</summary>
internal static class MarkdownPreview {
    public static Control Create(string text) {
        // Blocks sit 12 apart, and the column is capped at 728 wide and pinned left so long prose
        // does not stretch across a wide window.
        var stack = new StackPanel { Spacing = 12, MaxWidth = 728, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var block in Blocks(text)) stack.Children.Add(View(block));
        return stack;
    }

    /// <summary>
    /// The discard arm catches Rule, the only record kind not matched above, and draws it as a
    /// one-pixel hairline.
    /// </summary>
    private static Control View(Block block) => block switch {
        Block.Heading heading => HeadingView(heading),
        Block.Paragraph paragraph => Inline(paragraph.Text, "label", "Text").SpacedLines(3),
        Block.Bullet bullet => ListItem("•", bullet.Text),
        Block.Numbered numbered => ListItem(numbered.Marker, numbered.Text),
        Block.Quote quote => Ui.Res(new Border { BorderThickness = new(2, 0, 0, 0), Padding = new(10, 0, 0, 0), Child = Inline(quote.Text, "label", "TextSecondary") }, Border.BorderBrushProperty, "HairlineStrong"),
        Block.Code code => Ui.Surface(Ui.Text(code.Text, "codeSmall", "Text"), 8, "SurfaceSunken", "Hairline", new(12)),
        _ => Ui.Res(new Border { Height = 1 }, Border.BackgroundProperty, "Hairline"),
    };

    private static Control HeadingView(Block.Heading heading) {
        // Level 1 uses the title style, level 2 uses heading, and levels 3 to 6 use proseStrong.
        // Only the two largest get the extra top margin.
        var block = Inline(heading.Text, heading.Level == 1 ? "title" : heading.Level == 2 ? "heading" : "proseStrong", "TextStrong");
        if (heading.Level <= 2) block.Margin = new(0, 4, 0, 0);
        return block;
    }

    private static Control ListItem(string marker, string text) {
        var label = Ui.Text(marker, "label", "TextSecondary");
        // A minimum width with right alignment lines short markers such as "•" and "9." up in one
        // column. Wider markers such as "10." grow past it.
        label.MinWidth = 14;
        label.TextAlignment = TextAlignment.Right;
        label.Margin = new(0, 0, 8, 0);
        return new DockPanel { Children = { Ui.Dock(label, Dock.Left), Inline(text, "label", "Text").SpacedLines(3) } };
    }

    private static TextBlock Inline(string text, string style, string color) {
        var block = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        Ui.Typeface(block, style);
        Ui.Res(block, TextBlock.ForegroundProperty, color);
        foreach (var run in InlineMarkdown.Parse(text)) {
            var item = new Run(run.Text);
            if (run.Bold) item.FontWeight = FontWeight.SemiBold;
            if (run.Italic) item.FontStyle = FontStyle.Italic;
            if (run.Strike) item.TextDecorations = TextDecorations.Strikethrough;
            // Code spans keep the block's size and color and switch only the font family.
            if (run.Code) Ui.Res(item, TextElement.FontFamilyProperty, "FontMono");
            block.Inlines!.Add(item);
        }
        return block;
    }

    internal abstract record Block {
        /// <summary>A heading; its level drives the size.</summary>
        public sealed record Heading(int Level, string Text) : Block;
        /// <summary>Ordinary prose, joined over its source lines.</summary>
        public sealed record Paragraph(string Text) : Block;
        /// <summary>A ul item, carrying its text.</summary>
        public sealed record Bullet(string Text) : Block;
        /// <summary>An ol item, keeping its source marker.</summary>
        public sealed record Numbered(string Marker, string Text) : Block;
        /// <summary>A quoted line.</summary>
        public sealed record Quote(string Text) : Block;
        /// <summary>A fenced code block, reproduced verbatim.</summary>
        public sealed record Code(string Text) : Block;
        /// <summary>A thematic rule.</summary>
        public sealed record Rule : Block;
    }

    internal static IReadOnlyList<Block> Blocks(string text) {
        var blocks = new List<Block>();
        var paragraph = new List<string>();
        // Joins the pending prose lines with newlines into one Paragraph. It is called before
        // every structural block and at blank lines, so a paragraph never runs across a heading,
        // list item or fence.
        void Flush() {
            if (paragraph.Count == 0) return;
            blocks.Add(new Block.Paragraph(string.Join("\n", paragraph)));
            paragraph.Clear();
        }
        List<string>? code = null;
        // CRLF is folded first, and the split then also breaks on a lone CR. Without the fold,
        // each CRLF would produce an extra empty line, which would flush paragraphs early.
        foreach (var raw in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n', '\r')) {
            var line = raw.Trim(' ', '\t');
            // Either fence style closes whichever one opened the block. Any text after the fence
            // on the same line is dropped.
            if (line.StartsWith("```", StringComparison.Ordinal) || line.StartsWith("~~~", StringComparison.Ordinal)) {
                if (code != null) { blocks.Add(new Block.Code(string.Join("\n", code))); code = null; }
                else { Flush(); code = new(); }
                continue;
            }
            // Code lines are kept untrimmed so their indentation survives.
            if (code != null) { code.Add(raw); continue; }
            if (line.Length == 0) { Flush(); continue; }
            if (Format.Matches(line, "^(-{3,}|\\*{3,}|_{3,})$")) { Flush(); blocks.Add(new Block.Rule()); continue; }
            if (HeadingLevel(line) is { } level) { Flush(); blocks.Add(new Block.Heading(level, line[level..].Trim())); continue; }
            if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal) || line.StartsWith("+ ", StringComparison.Ordinal)) { Flush(); blocks.Add(new Block.Bullet(line[2..])); continue; }
            var marker = line.IndexOf('.');
            // For example, "12. Buy milk" becomes marker "12." with text "Buy milk". "3.14 is pi"
            // fails because no space follows the dot, and "a. x" fails the digit check.
            if (marker > 0 && line[..marker].All(char.IsDigit) && line[(marker + 1)..].StartsWith(' ')) { Flush(); blocks.Add(new Block.Numbered(line[..marker] + ".", line[(marker + 1)..].Trim())); continue; }
            if (line.StartsWith('>')) { Flush(); blocks.Add(new Block.Quote(line[1..].Trim())); continue; }
            paragraph.Add(line);
        }
        // An unclosed fence still emits its collected lines as code instead of losing them.
        if (code != null) blocks.Add(new Block.Code(string.Join("\n", code)));
        Flush();
        return blocks;
    }

    private static int? HeadingLevel(string line) {
        var hashes = line.TakeWhile(letter => letter == '#').Count();
        // "### Notes" gives 3. "#Notes" and "####### x" give null and fall through to the later
        // checks.
        return hashes is >= 1 and <= 6 && line[hashes..].StartsWith(' ') ? hashes : null;
    }
}
