namespace Zenvivia.Core.Customization;

/// <summary>
/// A rounded corner where a routed polyline changes direction — entering it at
/// <paramref name="Entry"/>, turning at <paramref name="Vertex"/> and leaving at
/// <paramref name="Exit"/>, so a connector turns smoothly instead of stepping corner to corner.
/// </summary>
public readonly record struct CanvasCorner(CanvasPoint Entry, CanvasPoint Vertex, CanvasPoint Exit);

public sealed record CanvasGraph()
{
    public IReadOnlyList<CanvasNode> Nodes { get; init => field = Values.List(value); }
        = Values.Empty<CanvasNode>();

    public IReadOnlyList<CanvasEdge> Edges { get; init => field = Values.List(value); }
        = Values.Empty<CanvasEdge>();

    /// <summary>The node with this id, if one exists.</summary>
    public CanvasNode? Node(string id) => Nodes.FirstOrDefault(node => node.Id == id);

    /// <summary>
    /// The smallest rectangle containing every node's frame, anchored on the first one.
    /// <see langword="null"/> when the canvas is empty.
    /// </summary>
    public CanvasRect? Bounds =>
        Nodes.Count == 0
            ? null
            : Nodes.Skip(1).Aggregate(Nodes[0].Frame, (all, node) => all.Union(node.Frame));

    /// <summary>
    /// The routed polyline for <paramref name="edge"/>, or <see langword="null"/> when either
    /// endpoint is no longer on the canvas.
    /// </summary>
    public CanvasRoute? Route(CanvasEdge edge)
    {
        // Both endpoints must resolve by id. A node removed after the edge was made leaves the
        // edge unrouted.
        if (Node(edge.Source) is { } source && Node(edge.Target) is { } target)
            return new CanvasRoute(source.Frame, target.Frame);
        return null;
    }

    /// <summary>
    /// Node ids in top-down traversal order — the canvas's breadth-first leveling of the graph,
    /// then by position; unreachable nodes come last.
    /// </summary>
    public IReadOnlyList<string> TraversalOrder
    {
        get
        {
            var ids = Nodes.Select(n => n.Id).ToHashSet();
            // Edges with a missing endpoint are dropped, so an edge from a removed node does not
            // stop its target from being a root.
            var edges = Edges.Where(e => ids.Contains(e.Source) && ids.Contains(e.Target)).ToList();
            var level = new Dictionary<string, int>();
            // Roots are the nodes with no incoming retained edge. When every node lies on a cycle
            // there are none, nothing gets a level, and the order falls back to position alone.
            var queue = Nodes.Where(n => !edges.Any(e => e.Target == n.Id))
                .Select(n => n.Id).ToList();
            foreach (var id in queue)
                level[id] = 0;

            // This is an indexed loop because the queue grows while it is walked; a foreach would
            // throw on the modification.
            for (var index = 0; index < queue.Count; index++)
            {
                var from = queue[index];
                foreach (var edge in edges)
                {
                    // A node keeps the first level it gets, which in breadth-first order is its
                    // shortest distance from a root. This is also what makes cycles terminate.
                    if (edge.Source != from || level.ContainsKey(edge.Target))
                        continue;
                    level[edge.Target] = level.GetValueOrDefault(from) + 1;
                    queue.Add(edge.Target);
                }
            }

            // Unleveled nodes sort one past the deepest level, after every reachable node. With no
            // levels at all, rest is -1, so they all sort at level 0.
            var rest = level.Count == 0 ? -1 : level.Values.Max();
            var ordered = new List<string>();
            // OrderBy is stable. Ties within a level go top to bottom, then left to right.
            ordered.AddRange(Nodes
                .OrderBy(node => level.GetValueOrDefault(node.Id, rest + 1))
                .ThenBy(node => node.Origin.Y)
                .ThenBy(node => node.Origin.X)
                .Select(node => node.Id));
            return ordered;
        }
    }

    /// <summary>
    /// The target titles of <paramref name="id"/>'s outgoing edges, each naming its outcome —
    /// "false → Next step", or just the title when the edge is unlabeled.
    /// </summary>
    public IReadOnlyList<string> Outgoing(string id)
    {
        var titles = new List<string>();
        // Edges whose target no longer exists are left out, so the list can be shorter than the
        // source's edge count.
        titles.AddRange(
            from edge in Edges
            where edge.Source == id
            let target = Node(edge.Target)
            where target is not null
            select edge.Label.Length == 0
                ? target.DisplayTitle
                : edge.Label + " → " + target.DisplayTitle);
        return titles;
    }

    /// <summary>The node whose frame contains <paramref name="point"/> — the topmost one, if
    /// frames overlap.</summary>
    public CanvasNode? NodeAt(CanvasPoint point) =>
        Nodes.LastOrDefault(node => node.Frame.Contains(point));

    /// <summary>
    /// The nodes whose frames intersect <paramref name="rect"/> — the canvas's handling of a
    /// rubber-band selection. The rectangle is standardized first, so dragging in any
    /// direction selects the same nodes.
    /// </summary>
    public IReadOnlyList<string> NodesIn(CanvasRect rect)
    {
        // The overlap tests are inclusive, so a frame that only touches the band's edge is
        // selected.
        var area = rect.Standardized;
        var ids = new List<string>();
        ids.AddRange(from node in Nodes
                     where node.Frame.MinX <= area.MaxX && node.Frame.MaxX >= area.MinX
                           && node.Frame.MinY <= area.MaxY && node.Frame.MaxY >= area.MinY
                     select node.Id);
        return ids;
    }

    /// <summary>
    /// The edge whose routed polyline passes within <paramref name="tolerance"/> world points
    /// of <paramref name="point"/> — the nearest one when several pass.
    /// </summary>
    public CanvasEdge? EdgeAt(CanvasPoint point, double tolerance = 10)
    {
        // Route gives null for an edge whose endpoint is gone, and a lifted null <= tolerance is
        // false, so such edges never match. Among equal distances, the earlier edge in Edges wins.
        return (from edge in Edges
                let route = Route(edge)
                let distance = route?.Distance(point)
                where distance <= tolerance
                orderby distance
                select edge).FirstOrDefault();
    }
}

/// <summary>
/// How an edge is drawn between its two endpoints — three legs turning on the middle row when
/// the target sits clearly below, otherwise five legs through the middle column between the
/// two frames.
/// </summary>
public sealed class CanvasRoute
{
    public CanvasRoute(CanvasRect source, CanvasRect target)
    {
        Start = new CanvasPoint(source.MidX, source.MaxY + 16);
        End = new CanvasPoint(target.MidX, target.MinY - 5);
        Points = Track(Start, End);
        Origin = new CanvasPoint(source.MidX, source.MaxY);
        Tip = new CanvasPoint(target.MidX, target.MinY);
    }

    /// <summary>The routed polyline's first point, just below the source's frame.</summary>
    public CanvasPoint Start { get; }

    /// <summary>The routed polyline's last point, just above the target's frame.</summary>
    public CanvasPoint End { get; }

    /// <summary>The routed polyline itself — three or five legs.</summary>
    public IReadOnlyList<CanvasPoint> Points { get; }

    /// <summary>Where the edge visibly starts, on the source's bottom edge.</summary>
    public CanvasPoint Origin { get; }

    /// <summary>Where the edge visibly ends, on the target's top edge.</summary>
    public CanvasPoint Tip { get; }

    /// <summary>The point a label sits on — midway between the polyline's first and last points.</summary>
    public CanvasPoint LabelAnchor => new((Start.X + End.X) / 2, (Start.Y + End.Y) / 2);

    /// <summary>
    /// The rounded corners where the routed polyline changes direction, each cut back along
    /// its legs by up to 24 points and never more than half a leg.
    /// </summary>
    public IReadOnlyList<CanvasCorner> Corners
    {
        get
        {
            var corners = new List<CanvasCorner>();
            for (var index = 1; index < Points.Count - 1; index++)
            {
                var before = Points[index - 1];
                var at = Points[index];
                var after = Points[index + 1];
                var enter = Hypot(at.X - before.X, at.Y - before.Y);
                var leave = Hypot(after.X - at.X, after.Y - at.Y);
                // Capping each corner at half of each leg means two corners sharing a leg can
                // never overlap. Legs of 30 and 100 give a reach of 15; legs of 100 and 100 give
                // the full 24.
                var reach = System.Math.Min(24, System.Math.Min(enter / 2, leave / 2));
                // A zero-length leg gives a reach of 0. Skipping it also avoids dividing by enter
                // or leave below.
                if (reach <= 0) continue;
                corners.Add(new CanvasCorner(
                    Entry: new CanvasPoint(at.X - (at.X - before.X) / enter * reach,
                                           at.Y - (at.Y - before.Y) / enter * reach),
                    Vertex: at,
                    Exit: new CanvasPoint(at.X + (after.X - at.X) / leave * reach,
                                          at.Y + (after.Y - at.Y) / leave * reach)));
            }
            return corners;
        }
    }

    /// <summary>
    /// The routed polyline as consecutive pairs — origin, the routed points, then the tip —
    /// the set hit tests measure against.
    /// </summary>
    public IReadOnlyList<(CanvasPoint From, CanvasPoint To)> Segments
    {
        get
        {
            // Origin and Tip bracket the routed points, so hit tests also cover the 16-point stub
            // below the source and the 5-point stub above the target.
            CanvasPoint[] polyline = [Origin, .. Points, Tip];
            var segments = new List<(CanvasPoint, CanvasPoint)>();
            segments.AddRange(polyline.Zip(polyline.Skip(1), (from, to) => (from, to)));
            return segments;
        }
    }

    /// <summary>
    /// The shortest distance from <paramref name="point"/> to any segment of the line.
    /// </summary>
    public double Distance(CanvasPoint point) =>
        Segments.Min(segment => Distance(point, segment.From, segment.To));

    /// <summary>
    /// The distance from <paramref name="point"/> to segment <paramref name="a"/>→<paramref name="b"/>.
    /// </summary>
    public static double Distance(CanvasPoint point, CanvasPoint a, CanvasPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        // Zero-length segments, and a NaN length, fall back to the distance from point a alone.
        // This also keeps the projection below from dividing by zero.
        if (!(lengthSquared > 0)) return Hypot(point.X - a.X, point.Y - a.Y);
        var t = ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lengthSquared;
        // Clamping t to 0–1 keeps the nearest point on the segment instead of its extended line.
        // For a (0,0)→(10,0) and point (15,3), t is 1.5 and is clamped to 1, giving the distance
        // to (10,0), about 5.83.
        t = System.Math.Max(0, System.Math.Min(1, t));
        return Hypot(point.X - (a.X + t * dx), point.Y - (a.Y + t * dy));
    }

    private static double Hypot(double x, double y) => System.Math.Sqrt(x * x + y * y);

    /// <summary>
    /// The polyline between two endpoints — three legs turning on the middle row when the
    /// target sits at least 40 points below, otherwise five legs that drop 32 points, cross
    /// on the middle column and come into the target from 32 points above.
    /// </summary>
    public static IReadOnlyList<CanvasPoint> Track(CanvasPoint start, CanvasPoint end)
    {
        // Start sits 16 below the source and End 5 above the target. For example, with start
        // (100,116) and end (300,200), 200 ≥ 156, so the line turns on y 158: (100,116),
        // (100,158), (300,158), (300,200).
        if (end.Y >= start.Y + 40)
        {
            var midY = (start.Y + end.Y) / 2;
            return [start, new CanvasPoint(start.X, midY), new CanvasPoint(end.X, midY), end];
        }

        var midX = (start.X + end.X) / 2;
        var outY = start.Y + 32;
        // When the target is level with or above the source, inY can fall below outY, so the
        // middle column climbs back up.
        var inY = end.Y - 32;
        return [start,
                new CanvasPoint(start.X, outY),
                new CanvasPoint(midX, outY),
                new CanvasPoint(midX, inY),
                new CanvasPoint(end.X, inY),
                end];
    }
}

/// <summary>
/// Moves between the canvas's two systems of measure. The view is a scale and an offset;
/// world points never change because of it.
/// </summary>
/// <param name="Offset">Where the world's origin sits, in window points.</param>
/// <param name="Zoom">Screen points per world point.</param>
public readonly record struct CanvasViewport(CanvasPoint Offset, double Zoom)
{
    /// <summary>
    /// Where a fresh canvas starts.
    /// </summary>
    public static readonly CanvasViewport Initial = new(new CanvasPoint(60, 150), 1);

    /// <summary>Takes a world point to where it appears on screen.</summary>
    public CanvasPoint Screen(CanvasPoint point) =>
        new(point.X * Zoom + Offset.X, point.Y * Zoom + Offset.Y);

    /// <summary>Takes a world rect to where it covers on screen.</summary>
    public CanvasRect Screen(CanvasRect rect) =>
        new(Screen(rect.Origin), new CanvasSize(rect.Width * Zoom, rect.Height * Zoom));

    /// <summary>Takes a screen point to the world point beneath it.</summary>
    public CanvasPoint World(CanvasPoint point) =>
        new((point.X - Offset.X) / Zoom, (point.Y - Offset.Y) / Zoom);

    /// <summary>Takes a screen rect to the world rect it covers.</summary>
    public CanvasRect World(CanvasRect rect)
    {
        // Standardizing first means a drag up or left still yields a positive width and height
        // before dividing by the zoom.
        var absolute = rect.Standardized;
        return new CanvasRect(World(absolute.Origin),
                              new CanvasSize(absolute.Width / Zoom, absolute.Height / Zoom));
    }

    /// <summary>
    /// <paramref name="zoom"/> held to the canvas's zoom range, 20%–200% — the floor keeps a
    /// scroll-out from collapsing the stack to nothing.
    /// </summary>
    public static double Clamped(double zoom) => System.Math.Min(CanvasMetrics.MaximumZoom, System.Math.Max(CanvasMetrics.MinimumZoom, zoom));

    /// <summary>
    /// The view presenting <paramref name="bounds"/> — the smallest rect containing every
    /// node's frame — centred in <paramref name="size"/> beneath the given chrome insets,
    /// zooming down to fit but never up past 100% and never below 20%. An absent or
    /// degenerate bounds gives a fixed default view.
    /// </summary>
    public static CanvasViewport Fit(CanvasRect? bounds, CanvasSize size, CanvasInsets? insets = null)
    {
        // An empty canvas, or bounds with zero width or height, gets the fixed view. This also
        // avoids dividing by a zero extent below.
        if (bounds is not { Width: > 0, Height: > 0 } rect)
            return new CanvasViewport(new CanvasPoint(40, 100), 1);

        var padding = insets ?? CanvasInsets.Initial;
        var area = size.Height - padding.Top - padding.Bottom;
        // 96 points of width are held back, and the zoom stays within 0.2–1. For example, a
        // 1096-wide window and content 2000 wide give 0.5, unless the height is tighter.
        var zoom = System.Math.Max(CanvasMetrics.MinimumZoom, System.Math.Min(1,
            System.Math.Min((size.Width - CanvasMetrics.FitSideMargin) / rect.Width, area / rect.Height)));
        return new CanvasViewport(
            new CanvasPoint(
                (size.Width - rect.Width * zoom) / 2 - rect.MinX * zoom,
                padding.Top + (area - rect.Height * zoom) / 2 - rect.MinY * zoom),
            zoom);
    }

    /// <summary>
    /// The automatic view on opening: centred horizontally on the content with its top 60
    /// points down, never zoomed below 85%.
    /// </summary>
    public static CanvasViewport Opening(CanvasRect? bounds, CanvasSize size)
    {
        var fitted = Fit(bounds, size);
        var zoom = System.Math.Max(0.85, fitted.Zoom);
        return new CanvasViewport(
            new CanvasPoint(
                size.Width / 2 - (size.Width / 2 - fitted.Offset.X) / fitted.Zoom * zoom,
                60 - (bounds?.MinY ?? 0) * zoom),
            zoom);
    }

    /// <summary>
    /// This view rescaled by <paramref name="value"/>, held to the zoom range and kept
    /// anchored where <paramref name="anchor"/> sits — zooming toward the pointer. The
    /// offset is computed back off the clamped scale, so a clamp near either limit cannot
    /// make the scale and the anchoring disagree.
    /// </summary>
    public CanvasViewport Zoomed(double value, CanvasPoint anchor)
    {
        var zoom = Clamped(value);
        return new CanvasViewport(
            new CanvasPoint(
                anchor.X - (anchor.X - Offset.X) * zoom / Zoom,
                anchor.Y - (anchor.Y - Offset.Y) * zoom / Zoom),
            zoom);
    }

    /// <summary>
    /// This view rescaled about the middle of its viewport — the keyboard's ±.
    /// </summary>
    public CanvasViewport Zoomed(double value, CanvasSize size) =>
        Zoomed(value, new CanvasPoint(size.Width / 2, size.Height / 2));

    /// <summary>
    /// A two-axis scroll event in screen points (see <see cref="CanvasScroll.Delta"/>). A plain
    /// scroll pans on both axes at once; with the modifier held it zooms about
    /// <paramref name="anchor"/>.
    /// </summary>
    public CanvasViewport Scrolled(
        CanvasSize delta, bool zooming, CanvasPoint anchor)
    {
        if (!zooming)
            return Panned(delta);
        return Zoomed(
            Zoom * System.Math.Exp(delta.Height * CanvasMetrics.WheelZoomRate), anchor);
    }

    /// <summary>This view moved by a screen-point translation.</summary>
    public CanvasViewport Panned(CanvasSize translation) =>
        this with
        {
            Offset = new CanvasPoint(Offset.X + translation.Width, Offset.Y + translation.Height)
        };

    /// <summary>
    /// This view re-centred on a node — the usual response to selecting one. The y-centre
    /// lands in the area above the bottom 100 points, not the window's true middle.
    /// </summary>
    public CanvasViewport Centered(CanvasRect rect, CanvasSize size) =>
        this with
        {
            Offset = new CanvasPoint(
                size.Width / 2 - rect.MidX * Zoom,
                (size.Height - 100) / 2 - rect.MidY * Zoom)
        };

    /// <summary>
    /// This view, recentred on <paramref name="rect"/> only when the rect has fallen outside
    /// the region the chrome leaves visible (<paramref name="insets"/>) — selecting a node
    /// brings it into view without jolting a view where it already sits.
    /// </summary>
    public CanvasViewport Revealing(CanvasRect rect, CanvasSize size, CanvasInsets? insets = null)
    {
        // This defaults to the Visible insets, whereas Fit defaults to Initial.
        var chrome = insets ?? CanvasInsets.Visible;
        var visible = new CanvasRect(
            16, chrome.Top, size.Width - 32, size.Height - chrome.Top - chrome.Bottom);
        // The rect's screen frame must lie wholly inside the visible region, 16 points in from
        // each side. A node only partly in view is recentred.
        return visible.Contains(Screen(rect)) ? this : Centered(rect, size);
    }

    /// <summary>
    /// This view kept in place as the canvas's width changes by <paramref name="widthChange"/>
    /// screen points: the view moves by half the change, so the content stays centred.
    /// </summary>
    public CanvasViewport Shifted(double widthChange) =>
        Panned(new CanvasSize(widthChange / 2, 0));

    /// <summary>
    /// The screen-space spacing of one background grid cell at <paramref name="zoom"/> — 20
    /// world points, scaled up by the power of two at or above 1/zoom and then by the view.
    /// </summary>
    public static double GridSpacing(double zoom) =>
        20 * System.Math.Pow(2, System.Math.Ceiling(System.Math.Log2(1 / zoom))) * zoom;
}

/// <summary>
/// How a scroll event's reported amount becomes a translation in screen points. A precise
/// event (a trackpad) already reports points and applies unmodified; a traditional wheel
/// reports clicks, each counting for 10 points.
/// </summary>
public static class CanvasScroll
{
    /// <summary>
    /// Lines per discrete wheel notch — the browser convention.
    /// </summary>
    public const double LinesPerNotch = 3;

    /// <summary>
    /// A scroll event's delta in screen points. A precise event (a trackpad) already reports
    /// points; a notched wheel reports clicks, and each click counts for ten.
    /// </summary>
    public static CanvasSize Delta(double x, double y, bool isPrecise)
    {
        var factor = isPrecise ? 1.0 : 10.0;
        return new CanvasSize(x * factor, y * factor);
    }

    /// <summary>
    /// A traditional wheel's notches (horizontal, vertical) as a translation: each notch
    /// counts for <see cref="LinesPerNotch"/> lines, and <see cref="Delta"/>'s ten points per
    /// line give the 30 a notch displays.
    /// </summary>
    public static CanvasSize Wheel(double notchesX, double notchesY) =>
        Delta(notchesX * LinesPerNotch, notchesY * LinesPerNotch, isPrecise: false);
}
