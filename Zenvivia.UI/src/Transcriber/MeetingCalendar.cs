/*
 * Builds a week view of meeting events as Avalonia controls. CalendarWeekGrid docks a header of
 * weekday labels and a hairline above a scrolling body, and both use the same column layout: a
 * fixed-width hour ruler followed by seven equal columns. Each body column is a CalendarLane that
 * holds the segments whose Day equals its index and places every tile through
 * CalendarGeometry.Tile at arrange time, over a Lines control that draws the hour separators.
 * CalendarEventTile reads status, availability, handled, selection and busy state from
 * MeetingCalendarModel once, at construction, and its buttons call back into the model's Inspect
 * and SetSelected.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.Core.Transcriber;

namespace Zenvivia.UI.Transcriber;

// ======================================================================
// MeetingCalendar — weekly grid with event tiles and a time ruler
// ======================================================================

internal sealed class CalendarWeekGrid : Border
{
    public CalendarWeekGrid(MeetingCalendarModel calendar)
    {
        var segments = calendar.Segments;
        // The ruler rows and every lane's height are built from this one range, which keeps the
        // hour labels level with the separators.
        var hours = CalendarLayout.Hours(segments);
        var format = calendar.Format;

        CornerRadius = new CornerRadius(12);
        BorderThickness = new Thickness(1);
        ClipToBounds = true;
        this[!BackgroundProperty] = Ui.Res("Canvas");
        this[!Border.BorderBrushProperty] = Ui.Res("Hairline");
        AutomationProperties.SetName(this, "Календарь на неделю");

        // Weekday headers with dates.
        var header = Columns();
        header.Margin = new Thickness(0, 8);
        header.Children.Add(Ui.With(Ui.Text("Часы", "micro", "TextTertiary"), new Thickness(8, 0, 0, 0)));
        // Column 0 is the ruler column, so the day labels start at column 1.
        var column = 1;
        foreach (var day in calendar.Days)
        {
            var isToday = format.IsSameDay(day, calendar.Today);
            var label = Ui.Row(4, Ui.Text(format.Weekday(day), "caption", "TextSecondary"),
                Ui.Text(format.Day(day).ToString(CultureInfo.InvariantCulture), "captionStrong",
                    isToday ? "AccentText" : "TextStrong"));
            label.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(label, column++);
            header.Children.Add(label);
        }

        // Body: hour ruler beside the day columns.
        var body = Columns();
        body.VerticalAlignment = VerticalAlignment.Top;

        var ruler = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        // End is exclusive: a range of 8 to 18 gives ten rows, 08:00 through 17:00, each
        // HourHeight tall.
        for (var hour = hours.Start; hour < hours.End; hour++)
        {
            var row = new Border { Height = CalendarLayout.HourHeight };
            var label = Ui.Text($"{hour:00}:00", "micro", "TextTertiary");
            label.VerticalAlignment = VerticalAlignment.Top;
            label.Margin = new Thickness(8, 3, 0, 0);
            row.Child = label;
            ruler.Children.Add(row);
        }
        body.Children.Add(ruler);

        // Lanes are indexed 0 to 6 and matched against segment.Day; indices 5 and 6 get the
        // weekend background.
        for (var day = 0; day < 7; day++)
        {
            var lane = new CalendarLane(hours, isWeekend: day >= 5);
            foreach (var segment in segments.Where(item => item.Day == day))
            {
                lane.Add(segment, new CalendarEventTile(calendar, segment));
            }
            Grid.SetColumn(lane, day + 1);
            body.Children.Add(lane);
        }

        var headerRule = Ui.Hairline();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(headerRule, Dock.Top);
        var stack = new DockPanel();
        stack.Children.Add(header);
        stack.Children.Add(headerRule);
        // With horizontal scrolling disabled, the star columns share the visible width. The docked
        // header stays fixed while the body, as the last child, fills the rest and scrolls.
        stack.Children.Add(new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = body });
        Child = stack;
    }

    /// <summary>
    /// Header and body both call this, so the day labels stay over their lanes.
    /// </summary>
    private static Grid Columns()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(CalendarGeometry.HoursWidth, GridUnitType.Pixel));
        for (var day = 0; day < 7; day++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        return grid;
    }
}

internal sealed partial class CalendarLane : Panel
{
    /// <summary>
    /// Each tile is stored with its segment so that ArrangeOverride can compute its rectangle.
    /// </summary>
    private readonly List<(CalendarSegment Segment, Control Tile)> tiles = [];
    private readonly HourRange hours;
    private readonly Lines lines;

    public CalendarLane(HourRange hours, bool isWeekend)
    {
        this.hours = hours;
        // A fixed height of hour count times HourHeight matches the ruler column exactly.
        Height = hours.Count * CalendarLayout.HourHeight;
        VerticalAlignment = VerticalAlignment.Top;
        if (isWeekend) this[!BackgroundProperty] = Ui.Res("Surface");
        // Lines is added before any tile, so it draws beneath them, and it ignores hit testing so
        // clicks reach the tiles.
        lines = new Lines(hours.Count) { IsHitTestVisible = false };
        Children.Add(lines);
    }

    public void Add(CalendarSegment segment, Control tile)
    {
        tiles.Add((segment, tile));
        Children.Add(tile);
    }

    // The lines span the lane; each tile stands at its hours, in its overlap column.
    protected override Size ArrangeOverride(Size finalSize)
    {
        lines.Arrange(new Rect(finalSize));
        // The lane width and hours.Start are passed in, so tile positions follow the column's
        // actual width and are offset from the first visible hour.
        foreach (var (segment, tile) in tiles)
            tile.Arrange(CalendarGeometry.Tile(segment, finalSize.Width, hours.Start));
        return finalSize;
    }

    // Hour separators drawn directly, aligned with the ruler rows.
    private sealed class Lines : Control
    {
        /// <summary>
        /// The brush is bound to the Hairline resource; AffectsRender in the static constructor
        /// makes a brush change trigger a redraw.
        /// </summary>
        public static readonly StyledProperty<IBrush?> BrushProperty =
            AvaloniaProperty.Register<Lines, IBrush?>(nameof(Brush));
        private readonly int count;
        static Lines()
        {
            AffectsRender<Lines>(BrushProperty);
        }
        public Lines(int count)
        {
            this.count = count;
            this[!BrushProperty] = Ui.Res("Hairline");
        }
        public IBrush? Brush => GetValue(BrushProperty);
        public override void Render(DrawingContext context)
        {
            var brush = Brush;
            if (brush is null) return;
            // A 1-pixel line at the top of each hour row (y = row × HourHeight), plus one vertical
            // line on the lane's left edge that separates it from its neighbour.
            for (var row = 0; row < count; row++)
                context.FillRectangle(brush, new Rect(0, row * CalendarLayout.HourHeight,
                    Bounds.Width, 1));
            context.FillRectangle(brush, new Rect(0, 0, 1, Bounds.Height));
        }
    }
}

internal sealed class CalendarEventTile : Panel
{
    public CalendarEventTile(MeetingCalendarModel calendar, CalendarSegment segment)
    {
        var item = segment.Event;
        var height = CalendarGeometry.TileHeight(segment);
        // Tiles shorter than 46 pixels use the compact metrics: a smaller title, and no vertical
        // padding or gap.
        var compact = height < 46;
        var titleSize = compact ? 11.5 : 13d;
        var titleLineHeight = compact ? 13d : 15d;
        var padV = compact ? 0d : 3d;
        var gap = compact ? 0d : 1d;
        // The last argument is the vertical overhead besides text: 2 for the top and bottom
        // border, plus padding and gaps on both sides. That is 2 + 6 + 2 = 10 for a normal tile
        // and 2 for a compact one.
        var lines = CalendarGeometry.TitleLines(segment, titleSize, titleLineHeight, 2 + 2 * padV + 2 * gap);

        var timeLine = Ui.Text(item.Start is { } start ? calendar.Format.Time(start) : "", "micro", "TextSecondary");
        timeLine.LineHeight = titleSize;
        timeLine.Margin = new Thickness(0, 0, 16, 0);
        var title = Ui.Text(item.Title, "captionStrong", "Text", lines > 1);
        title.LineHeight = titleLineHeight;
        title.MaxLines = lines;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        var state = calendar.Status(item);
        // FittingText gets sizes from 11 up to the title size and two texts: the status, then a
        // word chosen in order: handled, else available, else unavailable. It shows green only
        // when the event is available and not yet handled.
        var status = new FittingText(11, titleSize, [state, calendar.IsHandled(item.Id) ? "Обработана" : calendar.IsAvailable(item) ? "Ссылка" : "Недоступна"])
            { [!FittingText.ForegroundProperty] = Ui.Res(calendar.IsAvailable(item) && !calendar.IsHandled(item.Id) ? "Success" : "TextTertiary") };

        var isActive = calendar.ActiveEvent?.Id == item.Id;
        var isSelected = calendar.Selected.Contains(item.Id);
        var isBusy = calendar.IsBusy;

        // The horizontal padding is 6 − 1 = 5, so the content sits 6 pixels in once the 1-pixel
        // border is counted. An active event gets the accent fill and border.
        var body = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6 - 1, padV),
            Child = Ui.Column(gap, timeLine, title, status),
            [!BackgroundProperty] = Ui.Res(isActive ? "AccentSoft" : "SurfaceRaised"),
            [!Border.BorderBrushProperty] = Ui.Res(isActive ? "Accent" : "Hairline"),
        };
        // The button is disabled while the model is busy. Its accessible text joins the title, the
        // event time and the status.
        var button = Ui.Button(body, "trPlain", () => calendar.Inspect(item.Id), !isBusy,
            $"{item.Title} · {CalendarLayout.EventTime(item, calendar.Format)} · {state}");
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.VerticalAlignment = VerticalAlignment.Stretch;
        Ui.With(button, name: $"Открыть {item.Title}, {CalendarLayout.EventTime(item, calendar.Format)}, {state}");
        Children.Add(button);

        // Only available, not-yet-handled events are selectable.
        if (segment.IsFirst && calendar.IsAvailable(item) && !calendar.IsHandled(item.Id))
        {
            // The check appears only on the segment whose IsFirst is true, so an event split
            // across segments gets one checkbox. Clicking it sends the inverse of the selection
            // captured when the tile was built.
            var check = Ui.Button(new CheckGlyph { State = isSelected ? CheckState.Checked : CheckState.Unchecked,
                    Width = 14, Height = 14, Margin = new Thickness(4) },
                "trPlain", () => calendar.SetSelected(item.Id, !isSelected), !isBusy);
            check.HorizontalAlignment = HorizontalAlignment.Right;
            check.VerticalAlignment = VerticalAlignment.Top;
            Children.Add(Ui.With(check, name: $"Выбрать {item.Title}"));
        }
        // Events that are neither available nor handled are dimmed to 0.6 opacity.
        Opacity = calendar.IsAvailable(item) || calendar.IsHandled(item.Id) ? 1 : 0.6;
    }
}
