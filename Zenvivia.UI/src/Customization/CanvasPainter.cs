namespace Zenvivia.UI.Customization;

using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Zenvivia.Core.Customization;

/// Draws the workflow canvas for one frame: grid, sticky notes, links, node cards and
/// overlays (alignment guides, ports, link handles, the pulled link, box selection).
/// The state to draw is set through the init properties.
sealed class CanvasPainter(CanvasInk ink)
{
    /// <summary>
    /// Line and Arrow both use ArrowHeight: the path ends exactly where the arrowhead's base
    /// begins.
    /// </summary>
    public const double ArrowHeight = 8;
    public const double ArrowHalfWidth = 5;
    public const double StickyFontSize  = 14;
    public const double StickyPadding   = 14;

    public CanvasGraph Graph { get; init; } = new();
    public CanvasViewport Viewport { get; init; } = CanvasViewport.Initial;
    public IReadOnlySet<string> SelectedIds { get; init; } = new HashSet<string>();
    public string? SelectedEdgeId { get; init; }
    public IReadOnlySet<string> InvalidIds { get; init; } = new HashSet<string>();
    public string? HoveredId { get; init; }
    public string? CursorId { get; init; }
    public IReadOnlyList<WorkflowSticky> Stickies { get; init; } = [];
    public string? SelectedStickyId { get; init; }
    public string? EditingStickyId { get; init; }
    public IReadOnlySet<string> WarnedIds { get; init; } = new HashSet<string>();
    public IReadOnlySet<string> PortIds { get; init; } = new HashSet<string>();
    public (CanvasPoint From, CanvasPoint To)? Wire { get; init; }
    public string? WireTargetId { get; init; }
    public IReadOnlyList<double> GuidesX { get; init; } = [];
    public IReadOnlyList<double> GuidesY { get; init; } = [];
    public bool ShowsEdgeHandles { get; init; }
    public bool ShowsStickyHandles { get; init; }
    public CanvasRect? SelectionBox { get; init; }

    /// The port circle's center, under its node card. Kept in the painter so painting and
    /// hit-testing share one definition.
    public static CanvasPoint PortCenter(CanvasRect frame) =>
        new(frame.MidX, frame.MaxY + 16 + 2);

    static Point P(CanvasPoint point) => new(point.X, point.Y);
    /// <summary>
    /// Width and Height are taken as absolute values, so a rect with negative extent still maps to
    /// a valid Rect anchored at its minimum corner.
    /// </summary>
    static Rect R(CanvasRect rect) => new(rect.MinX, rect.MinY, Math.Abs(rect.Width), Math.Abs(rect.Height));

    double Zoom => Viewport.Zoom;

    /// Pushes the world transform (zoom, then viewport offset): while it is active, coordinates
    /// are in world space. Dispose to restore the previous transform.
    DrawingContext.PushedState World(DrawingContext context) =>
        context.PushTransform(Matrix.CreateScale(Zoom, Zoom) * Matrix.CreateTranslation(Viewport.Offset.X, Viewport.Offset.Y));

    public void Draw(DrawingContext context, Size size)
    {
        context.FillRectangle(ink.Brush("Page"), new Rect(size));
        Grid(context, size);

        // The world rect of the view is widened by 80 units on each side. Cards just off screen
        // still get their heading, port and outer outlines, which extend past the frame.
        var visible = Viewport.World(new CanvasRect(0, 0, size.Width, size.Height)).InsetBy(-80, -80);
        // Links are not culled. Each route is computed once here and reused for lines, labels and
        // handles. A link whose route is null is skipped everywhere.
        var edges = Graph.Edges
            .Select(edge => (edge, route: Graph.Route(edge)))
            .Where(item => item.route is not null)
            .Select(item => (item.edge, route: item.route!))
            .ToList();
        var nodes = Graph.Nodes.Where(node => node.Frame.Intersects(visible)).ToList();

        // Sticky notes sit right above the grid, below links and cards; they are drawn in world
        // coordinates and scale with the zoom.
        foreach (var sticky in Stickies)
        {
            var frame = sticky.Frame;
            if (!frame.Intersects(visible)) continue;
            using var scope = World(context);
            Note(context, sticky);
        }

        using (World(context))
        {
            Guides(context, visible);

            // The selected link is drawn last so it stays on top of its neighbours.
            foreach (var (edge, route) in edges)
                if (edge.Id != SelectedEdgeId) Edge(context, route, isSelected: false);
            foreach (var (edge, route) in edges)
                if (edge.Id == SelectedEdgeId) Edge(context, route, isSelected: true);
        }

        // Labels: placed at the route's anchor converted to screen coordinates, sized in screen
        // pixels. Above links, below cards.
        foreach (var (edge, route) in edges)
            if (edge.Label.Length > 0)
                EdgeLabel(context, edge.Label, route.LabelAnchor, edge.Id == SelectedEdgeId);

        foreach (var node in nodes)
        {
            var isInvalid = InvalidIds.Contains(node.Id);

            using (World(context))
                CardBody(context, node, isInvalid);

            // Symbol centered in the tone stripe, drawn in screen coordinates with zoom-scaled size.
            var contentHeight = node.Frame.Height - (isInvalid ? 24 : 0);
            // The icon is drawn between the body and the text of the same card, so a later card
            // covers an earlier card's icon too. At zoom 0.5 the icon is 10 px with a 0.65 px
            // stroke.
            ink.DrawIcon(context, node.Symbol,
                Viewport.Screen(new CanvasPoint(node.Frame.MinX + 23.8, node.Frame.MinY + contentHeight / 2)),
                20 * Zoom, ink.Brush(CanvasTones.Ink(node.Tone)), 1.3 * Zoom);

            using (World(context))
                CardText(context, node, isInvalid);
        }

        // Card headings after all cards, in screen pixels.
        foreach (var node in nodes) Heading(context, node);

        // Ports, link handles and the pulled link on top, in world coordinates.
        using (World(context))
        {
            foreach (var node in nodes)
                if (PortIds.Contains(node.Id)) Port(context, node);

            // Handles appear only if the selected link has a route.
            if (ShowsEdgeHandles &&
                edges.Where(item => item.edge.Id == SelectedEdgeId)
                    .Select(item => item.route).FirstOrDefault() is { } selectedRoute)
            {
                Handle(context, selectedRoute.Origin);
                Handle(context, selectedRoute.Tip);
            }

            // Link being pulled from a port toward the cursor; no arrowhead until it becomes a link.
            if (Wire is { } wire) PendingWire(context, wire.From, wire.To);
        }

        // Sticky handles are drawn in screen space, so they stay 5 px at any zoom.
        if (ShowsStickyHandles &&
            Stickies.FirstOrDefault(item => item.Id == SelectedStickyId) is { } selectedSticky)
        {
            var frame = Viewport.Screen(selectedSticky.Frame);
            var pen = new Pen(ink.Brush("Accent"), 1.5);
            foreach (var handle in new (double x, double y)[]
                     {
                         (frame.MinX, frame.MinY), (frame.MaxX, frame.MinY),
                         (frame.MinX, frame.MaxY), (frame.MaxX, frame.MaxY)
                     })
                context.DrawEllipse(ink.Brush("Backdrop"), pen, new Point(handle.x, handle.y), 5, 5);
        }

        // Deflating by half the 1-unit stroke keeps the outline inside the box.
        if (SelectionBox is { } box)
            context.DrawRectangle(ink.Brush("AccentSoft"),
                new Pen(ink.Brush("Accent"), 1), R(box).Deflate(0.5));
    }

    void Note(DrawingContext context, WorkflowSticky sticky)
    {
        var rect = R(sticky.Frame);
        context.DrawRectangle(ink.Fixed(StickyColors.Hex(sticky.Color), 1), null, rect, 10, 10);
        if (sticky.Id == SelectedStickyId)
            context.DrawRectangle(null, new Pen(ink.Brush("Accent"), Math.Max(2, 1.5 / Zoom)),
                rect.Inflate(3), 13, 13);

        // Editor (textarea) is drawn over the same place — the text doesn't get duplicated while typing
        if (sticky.Id == EditingStickyId) return;

        // Whitespace-only text counts as empty and shows the placeholder at 0.4 opacity.
        var empty = sticky.Text.Trim().Length == 0;
        var inner = rect.Deflate(StickyPadding);
        // With 14 padding per side, a note 29 units wide or narrower gets no text.
        if (inner.Width <= 1 || inner.Height <= 1) return;
        var paragraph = ink.Paragraph(empty ? "Напишите заметку…" : sticky.Text,
            StickyFontSize, ink.Fixed(0u, empty ? 0.4 : 0.85), inner.Width, inner.Height);
        // Clipping to the rounded note keeps text that overflows the paragraph inside the note.
        using (context.PushClip(new RoundedRect(rect, 10)))
            context.DrawText(paragraph, inner.TopLeft);
    }

    /// Alignment guides while dragging — world coordinates, thin solid lines one device pixel wide.
    void Guides(DrawingContext context, CanvasRect visible)
    {
        if (GuidesX.Count == 0 && GuidesY.Count == 0) return;
        var pen = new Pen(ink.Brush("Accent", 0.6), 1 / Zoom);
        foreach (var wx in GuidesX)
            context.DrawLine(pen, new Point(wx, visible.MinY), new Point(wx, visible.MaxY));
        foreach (var wy in GuidesY)
            context.DrawLine(pen, new Point(visible.MinX, wy), new Point(visible.MaxX, wy));
    }

    /// The output port: a circle under the node; its outline turns accent while it is the wire's target.
    void Port(DrawingContext context, CanvasNode node)
    {
        var active = WireTargetId == node.Id;
        context.DrawEllipse(ink.Brush("Backdrop"),
            new Pen(ink.Brush(active ? "Accent" : "TextSecondary"), 2), P(PortCenter(node.Frame)),
            6, 6);
    }

    void Handle(DrawingContext context, CanvasPoint point)
    {
        context.DrawEllipse(ink.Brush("Accent"), new Pen(ink.Brush("Backdrop"), 1.5), P(point), 5, 5);
    }

    /// Link being pulled from a port to the cursor — a dashed orthogonal track.
    void PendingWire(DrawingContext context, CanvasPoint from, CanvasPoint to)
    {
        var corners = CanvasRoute.Track(from, to);
        var geometry = new StreamGeometry();
        using (var geometryContext = geometry.Open())
        {
            // Track must return at least one point; the first is read unconditionally.
            geometryContext.BeginFigure(P(corners[0]), false);
            foreach (var corner in corners.Skip(1)) geometryContext.LineTo(P(corner));
            geometryContext.EndFigure(false);
        }

        context.DrawGeometry(null,
            new Pen(ink.Brush("Accent"), 2, new DashStyle([3, 2.5], 0), PenLineCap.Round, PenLineJoin.Round),
            geometry);
    }

    void Grid(DrawingContext context, Size size)
    {
        var spacing = CanvasViewport.GridSpacing(Zoom);
        // Below 8 px between dots the grid is dropped entirely.
        if (spacing < 8) return;

        // C# % keeps the sign of the dividend, so a negative remainder is shifted into range. For
        // example, an offset of -30 with spacing 20 gives -10, which becomes 10.
        var startX = Viewport.Offset.X % spacing;
        if (startX < 0) startX += spacing;
        var startY = Viewport.Offset.Y % spacing;
        if (startY < 0) startY += spacing;

        var brush = ink.Brush("HairlineStrong");
        // <= keeps a dot that falls exactly on the right or bottom edge.
        for (var y = startY; y <= size.Height; y += spacing)
            for (var x = startX; x <= size.Width; x += spacing)
                context.DrawEllipse(brush, null, new Point(x, y), 1, 1);
    }

    /// Ortho link path (routing): a zigzag of points with rounded corners.
    public static StreamGeometry Line(CanvasRoute route)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(P(route.Origin), false);
            context.LineTo(P(route.Start));
            foreach (var corner in route.Corners)
            {
                context.LineTo(P(corner.Entry));
                context.QuadraticBezierTo(P(corner.Vertex), P(corner.Exit));
            }

            // The path stops at the arrowhead's base; the arrowhead covers the rest.
            context.LineTo(new Point(route.Tip.X, route.Tip.Y - ArrowHeight));
            context.EndFigure(false);
            return geometry;
        }
    }

    /// The arrowhead: a closed triangle whose point sits at the link's tip.
    public static StreamGeometry Arrow(CanvasRoute route)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(P(route.Tip), true);
            // The base is 10 wide, 8 above the tip.
            context.LineTo(new Point(route.Tip.X - ArrowHalfWidth, route.Tip.Y - ArrowHeight));
            context.LineTo(new Point(route.Tip.X + ArrowHalfWidth, route.Tip.Y - ArrowHeight));
            context.EndFigure(true);
            return geometry;
        }
    }

    void Edge(DrawingContext context, CanvasRoute route, bool isSelected)
    {
        var brush = ink.Brush(isSelected ? "TextSecondary" : "TextTertiary");
        context.DrawGeometry(null,
            new Pen(brush, isSelected ? 3 : 2, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round),
            Line(route));
        context.DrawGeometry(brush, null, Arrow(route));
    }

    /// Edge label: small text above its anchor on a rounded backdrop tag, so it does not mix
    /// with the line and the cards.
    void EdgeLabel(DrawingContext context, string label, CanvasPoint anchor, bool isSelected)
    {
        var text = ink.Line(label, 12, FontWeight.Normal,
            ink.Brush(isSelected ? "Text" : "TextSecondary"), 240);
        var at = Viewport.Screen(anchor);
        // The tag is the text plus 6 px padding left and right and 2 px top and bottom, centered
        // 16 px above the anchor. For text 40×14 at (100, 200): x 74, y 175, size 52×18.
        var tag = new Rect(at.X - text.Width / 2 - 6, at.Y - 16 - text.Height / 2 - 2,
            text.Width + 12, text.Height + 4);
        // A corner radius of half the height makes a pill shape.
        context.DrawRectangle(ink.Brush("Backdrop"), null, tag, tag.Height / 2, tag.Height / 2);
        context.DrawText(text, new Point(tag.X + 6, tag.Y + 2));
    }

    /// Card body: backdrop, hover tint, tone stripe, the strip for an invalid node and the border.
    /// The text is a separate step (`CardText`).
    void CardBody(DrawingContext context, CanvasNode node, bool isInvalid)
    {
        var rect = R(node.Frame);
        var hairline = 1.0 / Zoom; // one device pixel regardless of zoom — no blurry edges
        var contentHeight = rect.Height - (isInvalid ? 24 : 0);

        context.DrawRectangle(ink.Brush("Backdrop"), null, rect, 12, 12);

        if (HoveredId == node.Id)
            context.DrawRectangle(ink.Brush("Hover"), null, rect, 12, 12);

        // The clip makes the stripe and the invalid strip follow the rounded corners. The border
        // is drawn after the clip is popped, so it is not cut.
        using (context.PushClip(new RoundedRect(rect, 12)))
        {
            var (stripeToken, softness) = CanvasTones.Soft(node.Tone);
            context.FillRectangle(ink.Brush(stripeToken, softness),
                new Rect(rect.X, rect.Y, CanvasMetrics.AccentWidth, rect.Height));

            // Strip along the bottom of a node that still needs setup, with a hairline on top.
            if (isInvalid)
            {
                var invalidRect = new Rect(rect.X, rect.Y + contentHeight, rect.Width, 24);
                context.FillRectangle(ink.Brush("SurfaceSunken"), invalidRect);
                context.FillRectangle(ink.Brush("Hairline"),
                    new Rect(invalidRect.X, invalidRect.Y, invalidRect.Width, hairline));
            }
        }

        context.DrawRectangle(null,
            new Pen(ink.Brush(isInvalid ? "Danger" : "HairlineStrong"), hairline * (isInvalid ? 1.5 : 1)), rect, 12, 12);
    }

    /// Card text (title, description, "needs setup" badge) and the selection and cursor outlines,
    /// drawn after the card bodies and links.
    void CardText(DrawingContext context, CanvasNode node, bool isInvalid)
    {
        var rect = R(node.Frame);
        var hairline = 1.0 / Zoom;
        var contentHeight = rect.Height - (isInvalid ? 24 : 0);

        var textX = rect.X + CanvasMetrics.AccentWidth + 14;
        // 14 units of gap after the stripe and 12 before the right edge. A card 240 wide gets text
        // 166.4 wide starting 61.6 from its left.
        var textWidth = rect.Width - CanvasMetrics.AccentWidth - 26;
        // A lone title is centered on mid. With a description, the title occupies mid-21..mid-1
        // and the description mid+1..mid+21.
        var mid = rect.Y + contentHeight / 2;
        if (string.IsNullOrWhiteSpace(node.Description))
            Line(context, node.DisplayTitle, 15, FontWeight.SemiBold, ink.Brush("Text"),
                new Rect(textX, mid - 10, textWidth, 20));
        else
        {
            Line(context, node.DisplayTitle, 15, FontWeight.SemiBold, ink.Brush("Text"),
                new Rect(textX, mid - 21, textWidth, 20));
            Line(context, node.Description, 15, FontWeight.Normal, ink.Brush("TextSecondary"),
                new Rect(textX, mid + 1, textWidth, 20));
        }

        if (isInvalid)
        {
            // 12 units below the content area is the middle of the 24-unit strip.
            var markY = rect.Y + contentHeight + 12;
            context.DrawEllipse(ink.Brush("Danger"), null, new Point(textX + 3, markY), 3, 3);
            Line(context, "Нужна настройка", 11, FontWeight.Medium, ink.Brush("TextSecondary"),
                new Rect(textX + 12, markY - 8, textWidth - 12, 16));
        }

        if (SelectedIds.Contains(node.Id) || WireTargetId == node.Id)
            context.DrawRectangle(null,
                new Pen(ink.Brush("Accent"), Math.Max(2, 1.5 * hairline)),
                rect.Inflate(3), 15, 15);

        // Outer outline marking the node under the cursor.
        if (CursorId == node.Id)
            context.DrawRectangle(null,
                new Pen(ink.Brush("AccentText"), Math.Max(1.5, 1.5 * hairline)),
                rect.Inflate(7), 19, 19);
    }

    /// Card heading: the kind label above the card, with a warning icon for flagged nodes.
    /// Drawn in screen pixels after all cards.
    void Heading(DrawingContext context, CanvasNode node)
    {
        var rect = R(Viewport.Screen(node.Frame));
        // The heading baseline is 8 world units plus 16 px above the card: 24 px at zoom 1.
        var baselineY = rect.Y - 8 * Zoom - 16;
        Line(context, node.KindLabel, 13, FontWeight.Medium,
            ink.Brush(SelectedIds.Contains(node.Id) ? "Text" : "TextSecondary"),
            new Rect(rect.X + 4, baselineY - 9, Math.Max(0, rect.Width - 28), 18));
        if (WarnedIds.Contains(node.Id))
            ink.DrawIcon(context, "exclamationmark.triangle.fill",
                new CanvasPoint(rect.Right - 10, baselineY), 14, ink.Brush("Warning"), 1.4);
    }

    /// One line of card text, vertically centered in `rect`; text longer than 120 characters
    /// is cut with an ellipsis. Nothing is drawn when `rect` is too narrow.
    void Line(DrawingContext context, string text, double size,
        FontWeight weight, IBrush brush, Rect rect)
    {
        // A rect 8 wide or less draws nothing.
        if (rect.Width <= 8) return;
        var shown = text.Length > 120 ? text[..120] + "…" : text;

        var paragraph = ink.Line(shown, size, weight, brush, rect.Width);
        context.DrawText(paragraph, new Point(rect.X, rect.Y + (rect.Height - paragraph.Height) / 2));
    }
}
