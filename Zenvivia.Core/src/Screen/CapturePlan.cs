namespace Zenvivia.Core.Screen;

/// What a window capture draws, planned from the window's frame against the display
/// the OS placed it on: the visible part, rendered at the output scale; and, when the
/// window hangs off the display, the window-sized canvas with the part drawn where it
/// sits in the window. One window, one capture.
internal sealed record CapturePlan(
    ScreenRect SourceRect,
    int OutputWidth,
    int OutputHeight,
    int CanvasWidth,
    int CanvasHeight,
    ScreenPoint Offset)
{
    /// True when the part covers the whole canvas (a window the display holds
    /// entirely, however it overlaps other windows): the part renders plain.
    public bool CoversWindow =>
        Offset == ScreenPoint.Zero && OutputWidth == CanvasWidth && OutputHeight == CanvasHeight;

    /// The display holding the largest part of the window; ties go to the earlier
    /// display in the list, and null when no display holds any of it.
    public static int? Display(ScreenRect windowFrame, IReadOnlyList<ScreenRect> displays)
    {
        int? best = null;
        var bestArea = 0.0;
        for (var index = 0; index < displays.Count; index++)
        {
            var area = displays[index].Intersection(windowFrame) is { } part
                ? part.Width * part.Height
                : 0.0;
            // Strict comparison keeps the earlier display on a tie and never picks a zero-area
            // overlap, so no overlap gives null.
            if (area > bestArea)
            {
                best = index;
                bestArea = area;
            }
        }

        return best;
    }

    /// The plan, or null when the part of the window on the display is less than a
    /// point wide or high.
    public static CapturePlan? Make(
        ScreenRect windowFrame,
        ScreenRect displayFrame,
        double density,
        int maxPixelEdge)
    {
        if (windowFrame.Intersection(displayFrame) is not { } source
            || source.Width < 1.0
            || source.Height < 1.0)
        {
            return null;
        }

        // Densities below 1, including zero, are raised to 1.
        density = Math.Max(1.0, density);
        // The floor of one point keeps the division below from dividing by zero.
        var longest = Math.Max(Math.Max(windowFrame.Width, windowFrame.Height), 1.0) * density;
        // Points to pixels, shrunk so the window's longest edge fits maxPixelEdge. For example, a
        // 2000x1000 window at density 2 with a 2048 limit gives 4000 and factor 1.024, so the
        // canvas is 2048x1024.
        var factor = Math.Min(1.0, maxPixelEdge / longest) * density;

        // Every output size is at least one pixel.
        int Pixels(double points) => Math.Max(1, (int)ScreenMath.Rounded(points * factor));

        return new CapturePlan(
            source.OffsetBy(-displayFrame.MinX, -displayFrame.MinY),
            Pixels(source.Width),
            Pixels(source.Height),
            Pixels(windowFrame.Width),
            Pixels(windowFrame.Height),
            new ScreenPoint(
                ScreenMath.Rounded((source.MinX - windowFrame.MinX) * factor),
                ScreenMath.Rounded((source.MinY - windowFrame.MinY) * factor)));
    }

    /// The image placed onto the plan: the part itself when it covers the window,
    /// else the canvas with the part drawn at its offset.
    public ScreenImage Compose(ScreenImage part)
    {
        if (CoversWindow)
        {
            return part;
        }

        // The canvas is sized to the whole window; only the visible part is drawn onto it.
        var canvas = new ImageCanvas(CanvasWidth, CanvasHeight, 0, 0, 0);
        canvas.Draw(part, (int)Offset.X, (int)Offset.Y, OutputWidth, OutputHeight);
        return canvas.ToImage();
    }
}
