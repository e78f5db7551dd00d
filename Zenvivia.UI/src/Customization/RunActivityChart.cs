using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.Core.Customization;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Hand-drawn dynamics chart — one column per run day. The bar height is the day's total, split
/// into stacked success / error / running-or-pending / cancelled segments, so the proportions
/// and the absolute volume read at the same glance. The hover tooltip repeats the day's numbers,
/// and each column also carries them as its accessible name; the legend labels each colour in words.
/// </summary>
internal static class RunActivityChart
{
    private const double ChartHeight = 96;

    /// <summary>Legend labels and palette keys, in stacking order from the baseline up.</summary>
    private static readonly (string Label, string Key)[] Series =
    [
        ("Успешно", "Success"),
        ("С ошибкой", "Danger"),
        ("Выполняются / ждут", "Warning"),
        ("Отменены", "TextTertiary")
    ];

    public static Border Create(IReadOnlyList<RunDay> days)
    {
        // The floor of 1 keeps the later division by peak defined when there are no days or every
        // total is zero.
        int peak = Math.Max(1, days.Count == 0 ? 0 : days.Max(day => day.Total));

        // Up to a week every column gets a date; above that only every fifth one does.
        var labelStep = days.Count > 7 ? 5 : 1;
        var legend = Ui.Line(16);
        foreach (var (label, key) in Series)
            legend.Children.Add(Ui.Line(5,
                Ui.Res(new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(3.5) },
                    Border.BackgroundProperty, key),
                Ui.Text(label, "caption", "TextSecondary")));

        // One column per day with an explicit pixel gap between them; the gap narrows above a week.
        var gap = days.Count > 7 ? 3d : 8d;
        var plot = new Grid();
        for (var index = 0; index < days.Count; index++)
        {
            // Each day is one star column; the gaps are fixed-width columns in between.
            if (index > 0) plot.ColumnDefinitions.Add(new ColumnDefinition(gap, GridUnitType.Pixel));
            plot.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // Gap columns sit between the day columns, so day i lives in grid column 2 * i (0, 2,
            // 4, …) and the gaps take the odd indices.
            plot.Children.Add(Ui.Column(Column(days[index], index, peak, days.Count, labelStep), index * 2));
        }

        return Ui.Named(Ui.Card(
                Ui.Stack(12, Ui.Sides(Ui.Text("Динамика по дням", "labelStrong"), legend), plot),
                16),
            "Динамика по дням");
    }

    private static Control Column(RunDay day, int index, int peak, int count, int labelStep)
    {
        var inner = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Bottom };

        // The total above the bar is written only up to a week; wider charts leave it to the tooltip.
        if (count <= 7 && day.Total > 0)
        {
            var total = Ui.Text(day.Total.ToString(CultureInfo.InvariantCulture), "micro", "TextSecondary");
            total.HorizontalAlignment = HorizontalAlignment.Center;
            inner.Children.Add(total);
        }

        // An empty day still shows a 1 px baseline so the column is not blank.
        if (day.Total == 0)
            inner.Children.Add(Ui.Res(new Border { Height = 1 }, Border.BackgroundProperty,
                "HairlineStrong"));
        else
        {
            // The tallest bar leaves room above it for the total label within the plot height.
            var height = Math.Max(3, 78d * day.Total / peak);
            var stack = new StackPanel();

            // Bottom to top: success, then error, then what is still running or waiting, then the
            // cancelled remainder. The bar clips its segments to its rounded corners.
            void Segment(int part, string color)
            {
                // Each segment takes its share of the bar. For example, a 39 px bar with total 10
                // and 6 successes gives a 23.4 px success segment.
                if (part > 0)
                    stack.Children.Add(Ui.Res(new Border { Height = height * part / day.Total },
                        Border.BackgroundProperty, color));
            }

            // A StackPanel lays its children out from the top down, so the segments are added in
            // reverse. Success goes in last and so sits on the baseline.
            Segment(day.Cancelled, Series[3].Key);
            Segment(day.Running, Series[2].Key);
            Segment(day.Error, Series[1].Key);
            Segment(day.Success, Series[0].Key);
            inner.Children.Add(new Border
            {
                Height = height,
                CornerRadius = new CornerRadius(2),
                ClipToBounds = true,
                Child = stack
            });
        }

        var plot = new Panel { Height = ChartHeight };
        plot.Children.Add(inner);
        var plotHost = plot;

        // The first day, today and every labelStep-th column carry a date; the others keep an empty
        // label row so all columns stay the same height. The label may overflow its column, and the
        // outer two are pinned to the axis ends.
        var label = new OverflowLabel { Height = 14 };
        // With a step of 5 over 14 days, columns 0, 5 and 10 get a date, plus today's column.
        if (index == 0 || day.DaysAgo == 0 || index % labelStep == 0)
        {
            label.Child = Ui.Text(Format.ShortDay(day.Date), "micro", "TextTertiary");
            label.Alignment = index == 0 ? HorizontalAlignment.Left
                : day.DaysAgo == 0 ? HorizontalAlignment.Right : HorizontalAlignment.Center;
        }

        var tip = $"{Format.LongDate(day.Date)}: всего {day.Total}, успешно {day.Success}, " +
                  $"с ошибкой {day.Error}, выполняются {day.Running}, отменены {day.Cancelled}";
        // The transparent background makes the whole column, including the empty space above the
        // bar, hit-testable for the tooltip.
        return Ui.Tip(Ui.Named(new StackPanel
        {
            Spacing = 4,
            Background = Brushes.Transparent,
            Children = { plotHost, label }
        }, tip), $"{Format.LongDate(day.Date)}: всего {day.Total}");
    }
}

/// <summary>
/// A label that may sit wider than its cell: it takes its own desired width at the column's centre
/// or against its edge instead of being clipped to it. Used for the day dates on the dynamics chart.
/// </summary>
internal sealed class OverflowLabel : Decorator
{
    protected override Size MeasureOverride(Size availableSize)
    {
        // The child is measured unconstrained so its width is not cut to the narrow column.
        Child?.Measure(Size.Infinity);
        // Reporting zero keeps a wide date from widening its column; the fixed Height still
        // reserves the label row.
        return default;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Child is { } child)
        {
            var desired = child.DesiredSize;
            // When the label is wider than the cell, Right gives a negative offset so it spills
            // leftward, and Center spills equally to both sides.
            var left = Alignment == HorizontalAlignment.Left ? 0
                : Alignment == HorizontalAlignment.Right ? finalSize.Width - desired.Width
                : (finalSize.Width - desired.Width) / 2;
            child.Arrange(new Rect(left, (finalSize.Height - desired.Height) / 2,
                desired.Width, desired.Height));
        }

        return finalSize;
    }

    /// <summary>Where the label sits against its column; also which side it may overflow to.</summary>
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
}
