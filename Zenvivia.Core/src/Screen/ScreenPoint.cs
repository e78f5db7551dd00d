namespace Zenvivia.Core.Screen;

/// <summary>
/// A point in the shared virtual display, in pixels. The origin is the top-left corner of the primary
/// display; secondary displays extend it in every direction, so values are not limited to positive
/// ones.
/// </summary>
public readonly record struct ScreenPoint(double X, double Y)
{
    /// <summary>
    /// This is the primary display's top-left corner, not necessarily a corner of the whole virtual
    /// display.
    /// </summary>
    public static readonly ScreenPoint Zero = new(0, 0);
}
