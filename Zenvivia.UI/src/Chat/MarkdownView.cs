using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zenvivia.Core.Chat;
using Zenvivia.UI.Design;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Zenvivia.UI.Chat;

/// <summary>
/// Assistant prose as markdown: paragraphs, headings,
/// lists, tables, blockquotes and code fences with a copy action.
///
/// The block tree is what <see cref="MarkdownParser"/> produces; this
/// control only maps blocks to controls. Paragraphs and headings are
/// the cached <see cref="ProseText"/> — the block list is rebuilt when
/// the source changes and every child subscribes to the theme's
/// brushes, so palette changes and DESIGN.md overrides land in
/// rendered prose too.
/// </summary>
public sealed class MarkdownView : UserControl
{
    public static readonly StyledProperty<string?> MarkdownProperty =
        AvaloniaProperty.Register<MarkdownView, string?>(nameof(Markdown));

    // One knob for the vertical rhythm of melted chat prose.
    // Paragraphs, lists and nested block stacks must get the same
    // breath: scattered 8/10/12 px gaps made melted output look
    // out of rhythm even though every block was internally valid.
    private const double BlockSpacing = 14;
    private const double NestedSpacing = 8;
    private const double ProseLineSpacing = 6;

    private static readonly TimeSpan CopiedMark = TimeSpan.FromSeconds(1.4);

    static MarkdownView()
    {
        // Every change of Markdown, including each streamed token, runs an incremental rebuild.
        MarkdownProperty.Changed.AddClassHandler<MarkdownView>((view, _) => view.Rebuild());
    }

    public string? Markdown
    {
        get => GetValue(MarkdownProperty);
        set => SetValue(MarkdownProperty, value);
    }

    private readonly StackPanel stack = new() { Spacing = BlockSpacing };

    public MarkdownView()
    {
        Content = stack;
    }

    private IReadOnlyList<MarkdownBlock> shown = [];

    /// <summary>
    /// Rebuild the child list incrementally:
    /// the source changes on every token, so a re-melt must never
    /// replace the whole tree. Blocks that are unchanged (MarkdownBlock
    /// is record-based, so equality is structural) keep their control
    /// as they are; only changed blocks get a new control.
    /// </summary>
    private void Rebuild()
    {
        // Rebuild compares by index, so this list and stack.Children must stay parallel
        // one-for-one. A null source parses as an empty string, which leaves no children once the
        // trailing loop below runs.
        var blocks = MarkdownParser.Parse(Markdown ?? "");
        for (var i = 0; i < blocks.Count; i++)
        {
            // Blocks are matched by position. A block inserted or removed mid-reply makes every
            // later block compare unequal, so each one gets a new control.
            if (i < shown.Count && shown[i] == blocks[i])
                continue;
            // Top-level blocks always use the chat prose ink. Quotes pass their own ink down
            // through Blocks.
            var control = Block(blocks[i], Prose);
            // Replacing the child in place keeps its position. Appending is needed only when the
            // new parse is longer than the current child list.
            if (i < stack.Children.Count) stack.Children[i] = control;
            else stack.Children.Add(control);
        }
        // A shorter parse drops the surplus controls from the end, restoring the one-to-one match
        // with the block list.
        while (stack.Children.Count > blocks.Count)
            stack.Children.RemoveAt(stack.Children.Count - 1);
        // Stored only after the children match it, so the next rebuild compares against what is
        // actually shown.
        shown = blocks;
    }

    // The theme's themed-element names,
    // so observed overrides of these tokens land in rendered prose
    private const string Prose = "Nk.TextChat";
    private const string Muted = "Nk.TextSecondary";

    /// <summary>
    /// Nested stacks use the tighter NestedSpacing. Only the top-level stack uses BlockSpacing.
    /// </summary>
    private StackPanel Blocks(IReadOnlyList<MarkdownBlock> blocks, string ink)
    {
        var stack = new StackPanel { Spacing = NestedSpacing };
        foreach (var block in blocks)
            stack.Children.Add(Block(block, ink));
        return stack;
    }

    private Control Block(MarkdownBlock block, string ink) => block switch
    {
        MarkdownBlock.Heading heading => Heading(heading),
        MarkdownBlock.Paragraph paragraph => Text(paragraph.Text, ink).SpacedLines(ProseLineSpacing),
        MarkdownBlock.Code code => Code(code),
        MarkdownBlock.List list => List(list.Value, ink),
        MarkdownBlock.Quote quote => Quote(quote),
        MarkdownBlock.Table table => Table(table.Value, ink),
        MarkdownBlock.Math math => Math(math, ink),
        _ => Rule()
    };

    private ProseText Text(
        string markdown,
        string ink,
        double size = 15,
        double lineHeight = double.NaN)
    {
        var text = new ProseText
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = size,
            LineHeight = lineHeight
        };
        // The chat's 15 px rendering wears the same -0.23 px the
        // composer does; other sizes stay unadjusted.
        if (size == 15)
            text.LetterSpacing = -0.23;
        // The foreground is bound to the resource rather than read once, so a theme or palette
        // change recolours text that is already rendered.
        text[!TextBlock.ForegroundProperty] = new DynamicResourceExtension(ink);
        text.Show(markdown, this);
        return text;
    }

    private ProseText Heading(MarkdownBlock.Heading heading)
    {
        var size = heading.Level switch
        {
            1 => 22,
            2 => 20,
            3 => 17,
            _ => 15
        };
        var text = Text(heading.Text, "Nk.Text", size);
        text.FontWeight = FontWeight.SemiBold;
        // Level 4 and deeper headings come back from Text at 15 px with -0.23 spacing. This line
        // resets them to 0, so only levels 1 and 2 keep a tightened spacing.
        text.LetterSpacing = heading.Level <= 2 ? -0.3 : 0;
        text.Margin = new Thickness(0, heading.Level <= 2 ? 8 : 4, 0, 0);
        return text;
    }

    private Border Code(MarkdownBlock.Code code)
    {
        var language = new TextBlock
        {
            Text = string.IsNullOrEmpty(code.Language) ? "код" : code.Language,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        language[!TextBlock.ForegroundProperty] = new DynamicResourceExtension(Muted);

        var copyIcon = new Icon { Kind = IconKind.Copy, Size = 12 };
        copyIcon[!Icon.ForegroundProperty] = new DynamicResourceExtension(Muted);
        var copyLabel = new TextBlock { Text = "Копировать", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        copyLabel[!TextBlock.ForegroundProperty] = new DynamicResourceExtension(Muted);

        var copy = new Button
        {
            MinHeight = 26,
            Padding = new Thickness(8, 0),
            CornerRadius = new CornerRadius(7),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Children = { copyIcon, copyLabel }
            }
        };
        copy.Classes.Add("ghost");
        ToolTip.SetTip(copy, "Скопировать");
        copy.Click += async (_, _) =>
        {
            // A control not attached to a window has no TopLevel. The click then does nothing, and
            // the label is never switched.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
                return;
            // If the clipboard write throws, the button keeps its "Копировать" state and no revert
            // timer is started.
            try { await clipboard.SetTextAsync(code.Text); }
            catch (Exception) { return; }
            copyIcon.Kind = IconKind.Check;
            copyLabel.Text = "Скопировано";
            // The icon and label return to the copy state after CopiedMark, which is 1.4 s.
            DispatcherTimer.RunOnce(() =>
            {
                copyIcon.Kind = IconKind.Copy;
                copyLabel.Text = "Копировать";
            }, CopiedMark);
        };

        var head = new DockPanel { Margin = new Thickness(12, 4, 6, 0) };
        // DockPanel fills its last child with the remaining width. The button is docked right and
        // added first, so the language label added last takes the space to its left.
        DockPanel.SetDock(copy, Dock.Right);
        head.Children.Add(copy);
        head.Children.Add(language);

        var body = new SelectableTextBlock
        {
            Text = code.Text,
            FontSize = 13,
            Margin = new Thickness(BlockSpacing, 4, BlockSpacing, BlockSpacing)
        };
        body.SpacedLines(4);
        body[!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("Nk.FontMono");
        body[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Nk.Text");

        var frame = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = new StackPanel
            {
                Children =
                {
                    head,
                    // long lines scroll inside the code block instead of
                    // blowing the bubble wider than the pane
                    new ScrollViewer
                    {
                        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                        Content = body
                    }
                }
            }
        };
        frame[!Border.BackgroundProperty] = new DynamicResourceExtension("Nk.SurfaceSunken");
        frame[!Border.BorderBrushProperty] = new DynamicResourceExtension("Nk.Hairline");
        return frame;
    }

    private StackPanel List(MarkdownList list, string ink)
    {
        // a marker column wide enough for the widest ordinal in this
        // list, so the numerals it renders stay right-aligned to the
        // same depth; bullets and task boxes get a fixed 14 px column.
        var markerWidth = list.Start is { } start
            ? (start + list.Items.Count - 1).ToString(CultureInfo.InvariantCulture).Length * 9 + 8
            : 14;
        var stack = new StackPanel { Spacing = NestedSpacing };
        for (var i = 0; i < list.Items.Count; i++)
        {
            var item = list.Items[i];
            var marker = Marker(list, item, i);
            marker.HorizontalAlignment = HorizontalAlignment.Right;
            marker.VerticalAlignment = VerticalAlignment.Top;
            // Item content goes through the same block mapping, so a list item can hold
            // paragraphs, code, or further lists.
            var content = Blocks(item.Blocks, ink);
            content.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(content, 1);
            stack.Children.Add(new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Auto) { MinWidth = markerWidth }, new ColumnDefinition(GridLength.Star) },
                Children = { marker, content }
            });
        }
        return stack;
    }

    /// <summary>
    /// A ballot box for a task item and a small dot for a
    /// bullet: the completed box wears the accent text colour
    /// (<c>--accent-text</c>). An ordered item shows its number
    /// followed by a period.
    /// </summary>
    private Control Marker(MarkdownList list, MarkdownList.Item item, int index)
    {
        if (item.Checked is { } done)
        {
            var box = new Icon
            {
                Kind = done ? IconKind.SquareChecked : IconKind.SquareEmpty,
                Size = 15,
                Margin = new Thickness(0, 1.5, 0, 0)
            };
            box[!Icon.ForegroundProperty] = new DynamicResourceExtension(
                done ? "Nk.AccentText" : Muted);
            // The ballot box is an image to a screen reader until this
            // names it, and a checked task item is content.
            AutomationProperties.SetName(box, done ? "Сделано" : "Не сделано");
            return box;
        }
        if (list.Start is { } first)
            return new TextBlock
            {
                Text = (first + index).ToString(CultureInfo.InvariantCulture) + ".",
                FontSize = 15,
                LetterSpacing = -0.23,
                // tabular figures: the ordinal must hold the same width as it grows
                FontFeatures = FontFeatureCollection.Parse("tnum"),
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension(Muted)
            };
        return new Ellipse
        {
            Width = 4.5,
            Height = 4.5,
            Margin = new Thickness(0, 6, 0, 0),
            [!Shape.FillProperty] = new DynamicResourceExtension(Muted)
        };
    }

    private Grid Quote(MarkdownBlock.Quote quote)
    {
        var bar = new Border { Width = 3, CornerRadius = new CornerRadius(1.5) };
        bar[!Border.BackgroundProperty] = new DynamicResourceExtension("Nk.HairlineStrong");
        // Quoted content, including any nested lists or tables, is drawn in the muted ink instead
        // of the caller's ink.
        var content = Blocks(quote.Blocks, Muted);
        content.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(content, 1);
        return new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            Children = { bar, content }
        };
    }

    private ScrollViewer Table(MarkdownTable table, string ink)
    {
        var columns = table.Header.Count;
        var grid = new Grid();
        void AddRow(IReadOnlyList<string> cells, bool isHeader)
        {
            // The row index is read before its definition is added, so it equals the new row's
            // zero-based position.
            var row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            if (isHeader)
            {
                var fill = new Border();
                fill[!Border.BackgroundProperty] = new DynamicResourceExtension("Nk.Surface");
                // ColumnSpan must be at least 1, so a table with no header cells still gets a span
                // of 1. The fill sets no row, so it relies on the default row 0. That holds only
                // because the header row is added first.
                Grid.SetColumnSpan(fill, System.Math.Max(columns, 1));
                grid.Children.Add(fill);
            }
            else
            {
                // Each body row draws its hairline along its own top edge. The result is a
                // separator under the header and between rows, and none below the last row.
                var hairline = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Top };
                hairline[!Border.BackgroundProperty] = new DynamicResourceExtension("Nk.Hairline");
                Grid.SetRow(hairline, row);
                Grid.SetColumnSpan(hairline, System.Math.Max(columns, 1));
                grid.Children.Add(hairline);
            }
            for (var column = 0; column < columns; column++)
            {
                // A short row is padded with empty cells, so every row fills all header columns.
                // Cells beyond the header count are never shown.
                var text = Text(column < cells.Count ? cells[column] : "",
                    isHeader ? Muted : ink,
                    isHeader ? 12 : 14,
                    isHeader ? 16 : 20);
                text.Margin = new Thickness(16, 10);
                // a very long cell wraps inside this cap instead of
                // storming the column's width out
                text.MaxWidth = 360;
                // numeric cells keep their tabular figures
                text.FontFeatures = FontFeatureCollection.Parse("tnum");
                if (isHeader)
                    text.FontWeight = FontWeight.Medium;
                // Columns with no alignment entry fall back to left.
                text.HorizontalAlignment = column < table.Alignments.Count
                    ? table.Alignments[column] switch
                    {
                        MarkdownAlignment.Center => HorizontalAlignment.Center,
                        MarkdownAlignment.Trailing => HorizontalAlignment.Right,
                        _ => HorizontalAlignment.Left
                    }
                    : HorizontalAlignment.Left;
                Grid.SetRow(text, row);
                Grid.SetColumn(text, column);
                grid.Children.Add(text);
            }
        }
        for (var column = 0; column < columns; column++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        AddRow(table.Header, isHeader: true);
        foreach (var row in table.Rows)
            AddRow(row, isHeader: false);
        var frame = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            ClipToBounds = true,
            Child = grid
        };
        frame[!Border.BorderBrushProperty] = new DynamicResourceExtension("Nk.Hairline");
        // Tables commonly contain URLs, identifiers and comparison
        // columns. Keep the natural columns intact and give the user a
        // nearby horizontal reader instead of letting the table take the
        // whole bubble or react to wheels across the chat.
        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = frame
        };
    }

    private SelectableTextBlock Math(MarkdownBlock.Math math, string ink)
    {
        var text = new SelectableTextBlock
        {
            Text = math.Text,
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4)
        };
        text[!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("Nk.FontMono");
        text[!TextBlock.ForegroundProperty] = new DynamicResourceExtension(ink);
        return text;
    }

    private Border Rule()
    {
        var rule = new Border { Height = 1, Margin = new Thickness(0, 4) };
        rule[!Border.BackgroundProperty] = new DynamicResourceExtension("Nk.Hairline");
        return rule;
    }
}
