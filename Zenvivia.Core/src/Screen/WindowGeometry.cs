/*
 * Links system windows to element candidates and OCR text: Topmost finds the window under a point,
 * Match pairs a window with a candidate by near-equal frame, and TextLines turns recognized boxes
 * into window points in reading order within ScreenLimits, which NearbyText then searches around a
 * point.
 */
namespace Zenvivia.Core.Screen;

/// <summary>Соответствие окна по рамке, поиск окна в точке и размещение распознанного текста.</summary>
internal static class WindowGeometry
{
    public sealed record Candidate(ElementToken Token, ScreenRect? Frame, string? Title);

    /// <summary>Возвращает верхнее окно в точке.</summary>
    public static SystemWindow? Topmost(ScreenPoint point, IReadOnlyList<SystemWindow> windows, IReadOnlySet<uint>? ignoring = null)
    {
        // List order is taken as stacking order; the first non-ignored window containing the point
        // wins.
        foreach (var window in windows) if ((ignoring is null || !ignoring.Contains(window.Id)) && window.Frame.Contains(point)) return window;
        return null;
    }

    public static ElementToken? Match(SystemWindow window, IReadOnlyList<Candidate> candidates, double tolerance = 3)
    {
        // Origin and size must each be within tolerance: with 3, a window at (100,200) sized
        // 800x600 matches a candidate at (102,199) sized 801x600 but not one at (104,200).
        var matched = candidates.Where(candidate => candidate.Frame is { } frame && Math.Abs(frame.MinX - window.Frame.MinX) <= tolerance && Math.Abs(frame.MinY - window.Frame.MinY) <= tolerance && Math.Abs(frame.Width - window.Frame.Width) <= tolerance && Math.Abs(frame.Height - window.Frame.Height) <= tolerance).ToList();
        // Several matches are settled by exact title; otherwise the first match in candidate order
        // wins.
        if (matched.Count > 1 && !string.IsNullOrEmpty(window.Title))
        {
            var byTitle = matched.FirstOrDefault(candidate => candidate.Title == window.Title);
            if (byTitle is not null) return byTitle.Token;
        }
        return matched.Count > 0 ? matched[0].Token : null;
    }

    /// <summary>Строки, найденные OCR, переводятся в точки окна; строки сверх лимитов отбрасываются.</summary>
    public static (IReadOnlyList<TextLine> Lines, bool Truncated) TextLines(IReadOnlyList<RecognizedText> recognized, ScreenSize windowSize, ScreenLimits limits)
    {
        var rebuilt = new List<TextLine>();
        foreach (var observation in recognized)
        {
            var text = ScreenText.Clean(observation.Text, limits.RecognizedLineLength);
            if (text.Length > 0)
            {
                // Box values are fractions of the window size: MinX 0.25 in an 800-wide window
                // gives 200; Y is used without flipping.
                var rect = new ScreenRect(ScreenMath.Rounded(observation.Box.MinX * windowSize.Width), ScreenMath.Rounded(observation.Box.MinY * windowSize.Height), ScreenMath.Rounded(observation.Box.Width * windowSize.Width), ScreenMath.Rounded(observation.Box.Height * windowSize.Height));
                rebuilt.Add(new TextLine(text, rect));
            }
        }
        var lines = new List<TextLine>();
        var characters = 0;
        foreach (var line in rebuilt.Select((line, index) => (line, index)).OrderBy(pair => pair, Comparer<(TextLine Line, int Index)>.Create((first, second) =>
        {
            var comparison = CompareLines(first.Line, second.Line);
            // Ties fall back to the original index, keeping OCR order.
            return comparison == 0 ? first.Index.CompareTo(second.Index) : comparison;
        })).Select(pair => pair.line))
        {
            var count = ScreenText.Count(line.Text);
            // The first line over either budget ends the loop, so later shorter lines are dropped
            // too.
            if (lines.Count >= limits.RecognizedLines || characters + count > limits.RecognizedCharacters) return (lines, true);
            lines.Add(line);
            characters += count;
        }
        return (lines, false);
    }

    /// <summary>Строки упорядочиваются сверху вниз, а в пределах одной строки — слева направо.</summary>
    private static int CompareLines(TextLine first, TextLine second)
    {
        // Same row when centers differ by at most half the smaller height: heights 20 and 14,
        // centers 100 and 106, differ by 6, not over 7, so left edges decide.
        if (Math.Abs(first.Box.MidY - second.Box.MidY) > Math.Min(first.Box.Height, second.Box.Height) / 2) return first.Box.MidY.CompareTo(second.Box.MidY);
        return first.Box.MinX.CompareTo(second.Box.MinX);
    }

    public static IReadOnlyList<string> NearbyText(ScreenPoint point, IReadOnlyList<TextLine> lines, double margin = 6)
    {
        List<string> values = [];
        // Boxes grow by margin on every side; matches keep input order.
        values.AddRange(lines.Where(line => line.Box.InsetBy(-margin, -margin).Contains(point)).Select(line => line.Text));
        return values;
    }
}
