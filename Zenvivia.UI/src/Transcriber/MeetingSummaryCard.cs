/*
 * Shows a meeting summary card whose content is rebuilt from MeetingDetailModel on each Render
 * call, covering the disclosure header, status notices, the read-only summary or an editor, and a
 * generate button. One TextArea lives for the card's lifetime and is re-parented into each new
 * editor layout. Its PropertyChanged handler writes edits back into detail.SummaryDraft and keeps
 * the save button, which Editor recreates, enabled or disabled to match. SummaryText turns the
 * summary's markdown blocks into styled controls. SummaryTablePanel lays table cells out in a
 * grid, sharing width between columns through Columns and drawing a hairline under the header row.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Zenvivia.Core.Transcriber;
using Zenvivia.UI.Chat;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Transcriber;

internal sealed class MeetingSummaryCard : Border
{
    /// <summary>
    /// Edited text longer than this is cut to this many characters before it is stored in the
    /// draft.
    /// </summary>
    const int TextLimit = 100_000;
    readonly MeetingDetailModel detail;
    readonly TextArea editor;
    /// <summary>
    /// Replaced by every Editor call and null until the editor is first shown, so the text handler
    /// checks it before updating its enabled state.
    /// </summary>
    Button? save;

    /// <summary>
    /// Returning Border makes Border's styles, including the "card" class selector, apply to this
    /// subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Border);

    public MeetingSummaryCard(MeetingDetailModel detail)
    {
        this.detail = detail;
        Classes.Add("card");
        Padding = new(0);
        AutomationProperties.SetName(this, "Саммари встречи");
        editor = new()
        {
            PlaceholderText = "Текст саммари",
            MinHeight = 180
        };
        AutomationProperties.SetName(editor, "Текст саммари");
        // The handler does nothing while no draft exists, so assigning editor text outside editing
        // never creates a draft. Pasting 100,005 characters stores only the first 100,000, and the
        // TextBox itself keeps the longer text. The draft is replaced only when the text really
        // differs.
        editor.PropertyChanged += (_, change) =>
        {
            if (change.Property != TextBox.TextProperty || detail.SummaryDraft is not { } draft) return;
            string text = editor.Text ?? "";
            if (text.Length > TextLimit) text = text[..TextLimit];
            if (text != draft.Text) detail.SummaryDraft = draft with { Text = text };
            // Uses the same rule as the initial state in Editor, so whitespace-only text or a busy
            // "summary" operation disables saving.
            if (save is not null) save.IsEnabled = !detail.IsBusy("summary") && !string.IsNullOrWhiteSpace(text);
        };
    }

    public void Render()
    {
        // When ShowsSummary is false the card hides and keeps its old Child.
        IsVisible = detail.ShowsSummary;
        if (!IsVisible) return;
        MeetingSummary? summary = detail.Summary;
        bool isBusy = detail.IsBusy("summary");
        bool isEditing = detail.SummaryDraft is not null;
        Button header = Ui.Disclosure("Саммари встречи", null, detail.IsSummaryExpanded,
            () => detail.IsSummaryExpanded = !detail.IsSummaryExpanded);
        Control headerRow = header;
        // The overflow menu appears only for managers while readable text exists and no edit is
        // open. Its generate entry is dropped when the summary failed, because the standalone
        // button below covers that case.
        if (detail.CanManage && summary?.HasText == true && !isEditing) {
            bool actionsEnabled = !isBusy && !detail.IsSummaryGenerating;
            IconButton overflow = Ui.MoreMenu("Действия с саммари",
                new MenuAction("Редактировать саммари", detail.StartEditingSummary, actionsEnabled),
                detail.IsSummaryFailed
                    ? null
                    : new MenuAction(detail.GenerationLabel,
                        () => detail.RequestGenerationAsync(), actionsEnabled)).With(margin: new(0, 0, 8, 0));
            headerRow = Ui.Dock(header, right: overflow);
        }
        StackPanel body = new() { Spacing = 12 };
        // A phase failure shows the retry notice and suppresses the loading note, which appears
        // only before any summary exists.
        string? state = detail.SummaryPhase.Failure;
        if (state is not null)
            body.Children.Add(Ui.InlineNotice(
                    state,
                    MeetingTone.Danger, Ui.Button("Повторить", "secondary", detail.RefreshSummaryAsync)));
        else if (summary is null && detail.SummaryPhase.IsLoading) body.Children.Add(Note("Загружаем саммари…"));

        if (detail.IsSummaryGenerating)
            body.Children.Add(Ui.Row(8, new BrandLoader { IsLarge = false },
                Note("Готовим краткое содержание… Транскрипт уже доступен.")));

        string? summaryError = summary?.Error;
        if (summaryError is not null) body.Children.Add(Ui.InlineNotice(summaryError, MeetingTone.Danger));

        if (summary?.SourceChanged == true) body.Children.Add(Note("Транскрипт изменился после создания саммари."));
        // An open draft takes precedence over the rendered text, and both are shown only while the
        // section is expanded.
        if (detail.IsSummaryExpanded && detail.SummaryDraft is { } draft)
            body.Children.Add(Editor(draft, isBusy));
        else if (detail.IsSummaryExpanded && summary is { HasText: true })
            body.Children.Add(new SummaryText(summary.Text));

        // This covers exactly the failed-or-empty case that the overflow menu leaves out, and it
        // is hidden while generation runs or an edit is open.
        if (detail.CanManage && summary is not null && (detail.IsSummaryFailed || !summary.HasText) &&
            !detail.IsSummaryGenerating && !isEditing) {
            Button generate = Ui.Button(Ui.Busy(detail.GenerationLabel, isBusy), "secondary",
                detail.RequestGenerationAsync, !isBusy);
            generate.HorizontalAlignment = HorizontalAlignment.Left;
            body.Children.Add(generate);
        }
        // The bottom padding is added only when the body has children, so an empty body adds no
        // space under the header.
        body.Margin = new(16, 0, 16, body.Children.Count > 0 ? 16 : 0);
        Child = Ui.Column(0, headerRow, body);
    }

    static TextBlock Note(string text)
    {
        return Ui.Text(text, "label", "TextSecondary", true);
    }

    /// <summary>
    /// Assigning text only when it differs avoids resetting the editor to its own value. The shared
    /// editor must be removed from the panel of the previous render first, because an Avalonia
    /// control can have only one parent.
    /// </summary>
    Control Editor(SummaryDraft draft, bool isBusy)
    {
        if (editor.Text != draft.Text) editor.Text = draft.Text;
        editor.IsEnabled = !isBusy;
        if (editor.Parent is Panel oldParent) oldParent.Children.Remove(editor);
        save = Ui.Button(Ui.Busy("Сохранить", isBusy), "secondary", detail.SaveSummaryAsync,
            !isBusy && !string.IsNullOrWhiteSpace(draft.Text));
        Button cancel = Ui.Button(Ui.Text("Отмена", "label", "TextSecondary", false),
            "ghost", () => detail.SummaryDraft = null, !isBusy);
        cancel.Padding = new(10, 0);
        cancel.Height = 30;
        return Ui.Column(12, editor, Ui.Row(8, save, cancel));
    }
}

/// <summary>
/// Renders summary markdown as a left-aligned stack of block controls, at most 728 wide, in the
/// order SummaryMarkdown.Blocks yields them.
/// </summary>
internal sealed class SummaryText : StackPanel
{
    public const double LineSpacing = 4;

    public SummaryText(string text)
    {
        Spacing = 8;
        MaxWidth = 728;
        HorizontalAlignment = HorizontalAlignment.Left;
        foreach (SummaryBlock block in SummaryMarkdown.Blocks(text)) Children.Add(View(block));
    }

    Control View(SummaryBlock block)
    {
        switch (block) {
            case SummaryBlock.Heading heading: {
                    var title = Text(heading.Text, "TextStrong");
                    title.FontWeight = FontWeight.SemiBold;
                    // Only levels 1 and 2 grow to 17; deeper headings keep the 15 set by Text, and
                    // all levels get an automation heading level.
                    if (heading.Level <= 2) title.FontSize = 17;
                    title.Margin = new(0, 4, 0, 0);
                    AutomationProperties.SetHeadingLevel(title, heading.Level);
                    return title;
                }
            case SummaryBlock.Paragraph paragraph:
                return Prose(paragraph.Text);
            case SummaryBlock.Item item: {
                    var marker = Ui.Text(item.Marker, "prose", "TextSecondary", false);
                    marker.MinWidth = 14;
                    marker.TextAlignment = TextAlignment.Right;
                    marker.VerticalAlignment = VerticalAlignment.Top;
                    marker.Margin = new(0, 0, 8, 0);
                    // Each nesting level indents by 16, so a level-2 item starts 32 from the left
                    // with its marker right-aligned in a 14-wide slot.
                    return Prose(item.Text).Dock(marker).With(
                        margin: new(item.Level * 16, 0, 0, 0));
                }
            case SummaryBlock.Quote quote:
                Border rule = new() { Width = 2, Margin = new(0, 0, 12, 0) };
                rule[!Border.BackgroundProperty] = Ui.Res("HairlineStrong");
                return Prose(quote.Text).Dock(rule);
            case SummaryBlock.Code code:
                Border code_container = new() { Padding = new(12), CornerRadius = new(8) };
                code_container[!Border.BackgroundProperty] = Ui.Res("SurfaceSunken");
                SelectableTextBlock code_text = new() { Text = code.Text, FontSize = 13, TextWrapping = TextWrapping.Wrap };
                code_text[!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("Nk.FontMono");
                code_text[!TextBlock.ForegroundProperty] = Ui.Res("Text");
                code_container.Child = code_text;
                return code_container;
            case SummaryBlock.Table table:
                return Table(table.Rows);
            default:
                // Any block type not matched above renders as a horizontal hairline.
                return Ui.Hairline().With(margin: new(0, 4));
        }
    }

    /// <summary>
    /// Row 0 is styled as the header with strong color and medium weight, and the other rows use
    /// chat text color.
    /// </summary>
    Control Table(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var grid = new SummaryTablePanel();
        for (int row = 0; row < rows.Count; row++)
            for (int column = 0; column < rows[row].Count; column++) {
                var cell = Text(rows[row][column], row == 0 ? "TextStrong" : "TextChat");
                cell.FontSize = 13;
                cell.LetterSpacing = 0;
                if (row == 0) cell.FontWeight = FontWeight.Medium;
                grid.Add(cell, row, column);
            }

        Border container = new()
        {
            Padding = new(11),
            CornerRadius = new(8),
            BorderThickness = new(1),
            Child = grid
        };
        container[!Border.BackgroundProperty] = Ui.Res("Canvas");
        container[!Border.BorderBrushProperty] = Ui.Res("Hairline");
        return container;
    }

    ProseText Prose(string markdown, string color = "TextChat")
    {
        return Text(markdown, color).SpacedLines(LineSpacing);
    }

    /// <summary>
    /// Text builds the ProseText styling shared by headings, paragraphs, list items, quotes and
    /// table cells, and passes this panel to Show along with the markdown.
    /// </summary>
    ProseText Text(string markdown, string color)
    {
        ProseText text = new()
        {
            FontSize = 15,
            LetterSpacing = -0.23,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.ForegroundProperty] = Ui.Res(color),
            [!SelectableTextBlock.SelectionBrushProperty] = Ui.Res("AccentSoft")
        };
        text.Show(markdown, this);
        return text;
    }
}

/// <summary>
/// Lays out table cells by their row and column index, with a header rule between row 0 and row 1.
/// </summary>
internal sealed class SummaryTablePanel : Panel
{
    const double ColumnGap = 16;
    const double RowGap = 8;
    /// <summary>
    /// Positions are kept beside each cell because Children holds only the controls; the rule is
    /// added in the constructor as the first child.
    /// </summary>
    readonly List<(Control Cell, int Row, int Column)> cells = [];
    readonly Border rule = Ui.Hairline();
    double[] widths = [];
    double[] heights = [];

    public SummaryTablePanel()
    {
        Children.Add(rule);
    }

    public void Add(Control cell, int row, int column)
    {
        cells.Add((cell, row, column));
        Children.Add(cell);
    }

    /// <summary>
    /// Derived from the last measure, so a single-row table gets no rule.
    /// </summary>
    bool HasHeaderRule => heights.Length > 1;

    /// <summary>
    /// With ideal [100, 50] and available 200, room is 200 − 16 = 184 and the spare 34 is split
    /// evenly, giving [117, 67]. With ideal [300, 100] and available 216, room is 200 and widths
    /// scale to [150, 50]. Room never drops below zero when the gaps alone exceed the space.
    /// </summary>
    internal static double[] Columns(IReadOnlyList<double> ideal, double available)
    {
        int count = ideal.Count;
        if (count == 0) return [];
        double room = Math.Max(0, available - ColumnGap * (count - 1));
        double wanted = ideal.Sum();
        return wanted <= room
            ? ideal.Select(width => width + (room - wanted) / count).ToArray()
            : ideal.Select(width => wanted <= 0 ? room / count : room * width / wanted).ToArray();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Counts come from the largest index plus one, so a skipped index yields an empty column
        // or row of size zero.
        int columns = cells.Count == 0 ? 0 : cells.Max(cell => cell.Column) + 1;
        int rows = cells.Count == 0 ? 0 : cells.Max(cell => cell.Row) + 1;
        var wanted = new double[columns];
        foreach ((Control cell, _, int column) in cells) {
            // The first pass measures with unlimited space to find each column's natural width;
            // the second measures at the assigned width so wrapped cells report their real height.
            cell.Measure(Size.Infinity);
            wanted[column] = Math.Max(wanted[column], cell.DesiredSize.Width);
        }

        // With unbounded width the panel takes exactly its natural width plus gaps, and Columns
        // then adds no slack.
        double available = double.IsFinite(availableSize.Width)
            ? availableSize.Width
            : wanted.Sum() + ColumnGap * Math.Max(0, columns - 1);
        widths = Columns(wanted, available);
        heights = new double[rows];
        foreach ((Control cell, int row, int column) in cells) {
            cell.Measure(new(widths[column], double.PositiveInfinity));
            heights[row] = Math.Max(heights[row], cell.DesiredSize.Height);
        }
        rule.Measure(new(available, 1));
        // The extra 9 is the space the header rule takes in ArrangeOverride.
        double height = heights.Sum() +
                        RowGap * Math.Max(0, rows - 1) + (HasHeaderRule ? 9 : 0);
        return new(available, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Arrange depends on the widths and heights arrays stored by the latest MeasureOverride.
        var tops = new double[heights.Length];
        double y = 0;
        for (int row = 0; row < heights.Length; row++) {
            tops[row] = y;
            y += heights[row] + RowGap;
            if (row == 0 && HasHeaderRule) {
                // The rule sits one RowGap below the header, and the next row starts 9 below the
                // rule.
                rule.Arrange(new(0, y, finalSize.Width, 1));
                y += 9;
            }
        }

        rule.IsVisible = HasHeaderRule;
        foreach ((Control cell, int row, int column) in cells) {
            // For widths [117, 67], column 1 starts at 117 + 16 = 133.
            double x = widths.Take(column).Sum() + ColumnGap * column;
            cell.Arrange(new(x, tops[row], widths[column], heights[row]));
        }

        return finalSize;
    }
}
