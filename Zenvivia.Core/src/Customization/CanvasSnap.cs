/*
 * Computes where a dragged group of nodes lands. The raw drag offset is first rounded to a 20 px
 * grid. The group is then pulled onto the nearest edge or centre line of a non-moving node within
 * a zoom-scaled reach, separately for x and for y. Offset returns the adjusted offset together
 * with the guide lines that Nearest matched.
 */
namespace Zenvivia.Core.Customization;

public static class CanvasSnap
{
    /// <summary>
    /// The reach is in screen pixels; dividing it by the zoom turns it into canvas units.
    /// </summary>
    public const double Distance = 6;
    public static (CanvasSize Offset, IReadOnlyList<double> Columns, IReadOnlyList<double> Rows) Offset(
        IReadOnlyList<string> ids,
        CanvasSize raw,
        CanvasGraph graph,
        double zoom)
    {
        var moving = graph.Nodes.Where(node => ids.Contains(node.Id)).ToList();
        if (moving.Count == 0) return (raw, [], []);
        // The bounding box of all moving nodes snaps as one.
        var own = moving.Skip(1).Aggregate(moving[0].Frame, (all, node) => all.Union(node.Frame));
        // For example, X 103 dragged by 7 gives 110, and 110 / 20 = 5.5 rounds away from zero to
        // 6, giving 120.
        var at = new CanvasRect(
            Math.Round((own.X + raw.Width) / 20, MidpointRounding.AwayFromZero) * 20,
            Math.Round((own.Y + raw.Height) / 20, MidpointRounding.AwayFromZero) * 20,
            own.Width,
            own.Height);
        var others = graph.Nodes.Where(node => !ids.Contains(node.Id)).Select(node => node.Frame).ToList();
        // At zoom 2 the reach is 3 canvas units; the 0.01 floor keeps the divisor positive.
        var reach = Distance / Math.Max(zoom, 0.01);
        IReadOnlyList<double> columns = [];
        IReadOnlyList<double> rows = [];
        if (Nearest([at.MinX, at.MidX, at.MaxX], others.SelectMany(frame => new[] { frame.MinX, frame.MidX, frame.MaxX }), reach) is { } match)
        {
            at = at.OffsetBy(match.Shift, 0);
            columns = [match.Line];
        }
        // The y match uses the x-shifted box, whose y values the x snap left unchanged.
        if (Nearest([at.MinY, at.MidY, at.MaxY], others.SelectMany(frame => new[] { frame.MinY, frame.MidY, frame.MaxY }), reach) is { } row)
        {
            at = at.OffsetBy(0, row.Shift);
            rows = [row.Line];
        }
        // The offset is measured from the original box, so it includes both the grid shift and the
        // guide shift.
        return (new(at.MinX - own.MinX, at.MinY - own.MinY), columns, rows);
    }

    /// <summary>
    /// Every own line is compared with every target line. A shift exactly equal to reach still
    /// counts, and on ties the first pair found is kept because the comparison is strict.
    /// </summary>
    private static (double Shift, double Line)? Nearest(double[] own, IEnumerable<double> lines, double reach)
    {
        (double Shift, double Line)? result = null;
        var targets = lines.ToList();
        foreach (var mine in own) foreach (var line in targets)
        {
            var shift = line - mine;
            if (Math.Abs(shift) > reach) continue;
            if (Math.Abs(shift) < Math.Abs(result?.Shift ?? double.PositiveInfinity)) result = (shift, line);
        }
        return result;
    }
}
