/*
 * Value types for screen geometry, records describing running and installed applications, and
 * small numeric helpers. ScreenRect keeps an origin plus a size and derives its edges from them.
 * Its operations return new rectangles and leave the original unchanged.
 */
namespace Zenvivia.Core.Screen;

public readonly record struct ScreenSize(double Width, double Height)
{
    public static readonly ScreenSize Zero = new(0, 0);
}

public readonly record struct ScreenVector(double Dx, double Dy);

public readonly record struct ScreenRect(double X, double Y, double Width, double Height)
{
    public static readonly ScreenRect Zero = new(0, 0, 0, 0);

    public ScreenRect(ScreenPoint origin, ScreenSize size) : this(origin.X, origin.Y, size.Width, size.Height) { }

    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + Width;
    public double MaxY => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;
    public ScreenPoint Origin => new(X, Y);
    public ScreenSize Size => new(Width, Height);
    public bool IsEmpty => Width <= 0 || Height <= 0;
    /// <summary>
    /// Half-open: the right and bottom edges are excluded, so two rectangles that share an edge
    /// never both contain the same point.
    /// </summary>
    public bool Contains(ScreenPoint point) => point.X >= MinX && point.X < MaxX && point.Y >= MinY && point.Y < MaxY;

    public ScreenRect? Intersection(ScreenRect other)
    {
        var left = Math.Max(MinX, other.MinX);
        var top = Math.Max(MinY, other.MinY);
        var right = Math.Min(MaxX, other.MaxX);
        var bottom = Math.Min(MaxY, other.MaxY);
        // Rectangles that only touch, or do not overlap, give null rather than a zero-sized
        // rectangle.
        return right <= left || bottom <= top ? null : new ScreenRect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Empty rectangles are not skipped, so a zero-sized rectangle still stretches the union to
    /// reach its origin.
    /// </summary>
    public ScreenRect Union(ScreenRect other)
    {
        var left = Math.Min(MinX, other.MinX);
        var top = Math.Min(MinY, other.MinY);
        return new ScreenRect(left, top, Math.Max(MaxX, other.MaxX) - left, Math.Max(MaxY, other.MaxY) - top);
    }

    /// <summary>
    /// Positive values shrink the rectangle on every side and negative values grow it. An inset
    /// larger than half the size leaves a negative width, which IsEmpty reports.
    /// </summary>
    public ScreenRect InsetBy(double dx, double dy) => new(X + dx, Y + dy, Width - 2 * dx, Height - 2 * dy);
    public ScreenRect OffsetBy(double dx, double dy) => new(X + dx, Y + dy, Width, Height);
    public ScreenRect Integral
    {
        get
        {
            // The edges snap outward: (0.4, 0.6, 1.2, 1) becomes (0, 0, 2, 2), because the right
            // edge 1.6 rounds up to 2 and the bottom edge 1.6 rounds up to 2.
            var left = Math.Floor(MinX);
            var top = Math.Floor(MinY);
            return new ScreenRect(left, top, Math.Ceiling(MaxX) - left, Math.Ceiling(MaxY) - top);
        }
    }
}

public sealed record RunningApplication(
    int Pid,
    string? BundleId,
    string? Name,
    bool IsActive = false,
    bool IsRegular = true)
{
    /// <summary>Whether this is the process the assistant itself runs in.</summary>
    public bool IsOwnProcess => Pid == Environment.ProcessId;
}

public sealed record InstalledApplication(string BundleId, string Name);

public static class ScreenMath
{
    /// <summary>
    /// Halves round away from zero, so 2.5 gives 3 and -2.5 gives -3, where the default rounding
    /// would give 2 and -2.
    /// </summary>
    public static double Rounded(double value) => Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Straight-line distance: (0,0) to (3,4) is 5.
    /// </summary>
    public static double Distance(ScreenPoint first, ScreenPoint second) => Math.Sqrt(
        (second.X - first.X) * (second.X - first.X) + (second.Y - first.Y) * (second.Y - first.Y));
}
