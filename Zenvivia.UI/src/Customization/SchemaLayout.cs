/*
 * Lays out two children: the canvas from the leading edge and the panel pinned to the trailing
 * edge, up to 376 wide. Below the compact width, the canvas keeps the full width and the panel
 * overlaps it. The canvas is then told how much of its trailing edge is covered.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Zenvivia.UI.Customization;

/// <summary>Places the scenario canvas beside the trigger settings panel. Below 760 the panel covers the canvas's trailing edge.</summary>
internal sealed class SchemaLayout : Panel
{
    public const double CompactWidth = 760;

    private readonly ScenarioCanvasView canvas;
    private readonly Control panel;

    public SchemaLayout(ScenarioCanvasView canvas, Control panel)
    {
        this.canvas = canvas;
        this.panel = panel;
        Children.Add(canvas);
        Children.Add(panel);
        ClipToBounds = true;
        // Showing or hiding the panel changes both widths, so a visibility change starts a new
        // measure pass.
        panel.PropertyChanged += (_, change) =>
        {
            if (change.Property == Visual.IsVisibleProperty) InvalidateMeasure();
        };
    }

    private (double Canvas, double Trigger, bool Stacked) Widths(double width)
    {
        if (!panel.IsVisible) return (width, 0, false);
        bool stacked = width < CompactWidth;
        double trigger = Math.Min(376, width);
        // At 1000 wide, the canvas gets 624 and the panel 376. At 600 wide the layout is stacked:
        // the canvas gets 600 and the panel still 376, lying over it.
        return (stacked ? width : width - trigger, trigger, stacked);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded axis counts as zero, so neither child is asked to fill an infinite size.
        double width = double.IsFinite(availableSize.Width) ? availableSize.Width : 0;
        double height = double.IsFinite(availableSize.Height) ? availableSize.Height : 0;
        var (canvasWidth, triggerWidth, _) = Widths(width);
        canvas.Measure(new Size(canvasWidth, height));
        panel.Measure(new Size(triggerWidth, height));
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var (canvasWidth, triggerWidth, stacked) = Widths(finalSize.Width);
        canvas.CoveredTrailingWidth = stacked ? triggerWidth : 0;
        canvas.Arrange(new Rect(0, 0, canvasWidth, finalSize.Height));
        panel.Arrange(new Rect(finalSize.Width - triggerWidth, 0, triggerWidth, finalSize.Height));
        return finalSize;
    }
}
