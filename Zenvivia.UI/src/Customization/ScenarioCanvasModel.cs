/*
 * Holds the editing-session state of a workflow canvas and turns pointer, trackpad, keyboard and
 * menu input into new viewport, selection, cursor and preview values. Every property change goes
 * through Set or Changed inherited from Model. Gestures come in Changed/Ended pairs: Changed
 * stores a preview (a pan or magnify origin, NodeDrag, Wire, StickyFrame, SelectionBox), and Ended
 * clears it and returns the result for the caller to apply to the graph. The Displayed overloads
 * lay those previews over the graph for drawing. The graph is passed into each call and never
 * stored here. The viewport is placed only when SetBoardSize first receives a positive size, and
 * Fit, Focus and RevealCursor do nothing while the width is still zero.
 */
using Zenvivia.UI;
using Zenvivia.Core.Customization;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Renderer-neutral session state of the canvas editor: viewport, selection,
/// tool, gesture preview overlays, and navigation state such as cursor and zoom. Geometry,
/// hit testing, and edits live in <c>Zenvivia.Core.Customization</c>.
/// </summary>
sealed class ScenarioCanvasModel : Model
{
    /// <summary>
    /// Starts at CanvasViewport.Initial and is replaced when SetBoardSize first places the canvas.
    /// </summary>
    public CanvasViewport Viewport
    {
        get;
        private set => Set(ref field, value);
    } = CanvasViewport.Initial;

    /// <summary>Last measured viewport size; zero until the first layout.</summary>
    public CanvasSize BoardSize
    {
        get;
        private set => Set(ref field, value);
    }

    /// <summary>
    /// The order is meaningful: the last id is the most recent pick, which InspectedId and
    /// PlaceCursor read.
    /// </summary>
    private IReadOnlyList<string> selectedIds = [];

    public IReadOnlyList<string> SelectedIds
    {
        get => selectedIds;
        private set
        {
            // Compared element by element, so a new list with the same ids in the same order
            // raises no change, but a reordered list does.
            if (selectedIds.SequenceEqual(value)) return;
            selectedIds = value;
            Changed();
        }
    }

    public string? SelectedEdgeId
    {
        get;
        private set => Set(ref field, value);
    }

    public string? CursorId
    {
        get;
        private set => Set(ref field, value);
    }

    public CanvasTool Tool
    {
        get;
        set => Set(ref field, value);
    }

    public bool ShowsProblems
    {
        get;
        set => Set(ref field, value);
    }

    public CanvasRect? SelectionBox
    {
        get;
        private set => Set(ref field, value);
    }

    public NodeDrag? NodeDrag
    {
        get;
        private set => Set(ref field, value);
    }

    public Wire? Wire
    {
        get;
        private set => Set(ref field, value);
    }

    public string? SelectedStickyId
    {
        get;
        private set => Set(ref field, value);
    }

    /// <summary>The sticky whose text editor is open.</summary>
    public string? EditingStickyId
    {
        get;
        private set => Set(ref field, value);
    }

    public StickyColor StickyColor
    {
        get;
        set => Set(ref field, value);
    }

    public bool IsPlacingSticky
    {
        get;
        set => Set(ref field, value);
    }

    public (string Id, CanvasRect Frame)? StickyFrame
    {
        get;
        private set => Set(ref field, value);
    }

    /// <summary>
    /// Whether the first viewport placement has happened; Reset clears it so the next valid size
    /// places the view again.
    /// </summary>
    private bool isPlaced;

    /// <summary>
    /// Set by FitOnPlacement and never cleared here; it makes placement fit the whole graph instead
    /// of using the opening view.
    /// </summary>
    private bool fitsOnPlacement;

    /// <summary>
    /// Rejects non-positive or unchanged sizes. The first accepted size places the viewport. After
    /// that, only a width change moves it: going from 800 to 1000 wide shifts it by 200. A height
    /// change only records the new BoardSize.
    /// </summary>
    public void SetBoardSize(CanvasSize size, CanvasGraph graph)
    {
        if (size.Width <= 0 || size.Height <= 0 || size == BoardSize) return;
        var previous = BoardSize;
        BoardSize = size;
        if (!isPlaced)
        {
            isPlaced = true;
            Viewport = fitsOnPlacement
                ? CanvasViewport.Fit(graph.Bounds, size, CanvasInsets.Visible)
                : CanvasViewport.Opening(graph.Bounds, size);
            return;
        }
        // A zero previous width means no earlier measurement, so there is no difference to shift
        // by.
        if (previous.Width > 0 && previous.Width != size.Width)
            Viewport = Viewport.Shifted(size.Width - previous.Width);
    }

    /// <summary>
    /// Zeroing BoardSize before feeding the saved size back keeps SetBoardSize's equality check
    /// from returning early, so placement reruns for the new graph. If no size was measured yet,
    /// the zero size is rejected and placement waits for the first layout.
    /// </summary>
    public void Reset(CanvasGraph graph)
    {
        SelectedIds = [];
        SelectedEdgeId = null;
        CursorId = null;
        SelectionBox = null;
        SelectedStickyId = null;
        CancelGestures();
        panOrigin = null;
        magnifyOrigin = null;
        isPlaced = false;
        var size = BoardSize;
        BoardSize = CanvasSize.Zero;
        SetBoardSize(size, graph);
    }

    public void FitOnPlacement() => fitsOnPlacement = true;

    public void Fit(CanvasGraph graph)
    {
        if (BoardSize.Width <= 0) return;
        Viewport = CanvasViewport.Fit(graph.Bounds, BoardSize, CanvasInsets.Visible);
    }

    /// <summary>
    /// Zoom in stops at 2, and zoom out stops at CanvasMetrics.MinimumZoom.
    /// </summary>
    public bool CanZoomIn => Viewport.Zoom < 2;
    public bool CanZoomOut => Viewport.Zoom > CanvasMetrics.MinimumZoom;

    /// <summary>
    /// Rounds half away from zero with invariant digits, so a zoom of 1.255 gives 125.5, then 126,
    /// shown as 126%.
    /// </summary>
    public string ZoomLabel =>
        $"{Math.Round(Viewport.Zoom * 100, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture)}%";

    public void ZoomIn() => Viewport = Viewport.Zoomed(Viewport.Zoom + CanvasMetrics.ZoomStep, BoardSize);
    public void ZoomOut() => Viewport = Viewport.Zoomed(Viewport.Zoom - CanvasMetrics.ZoomStep, BoardSize);
    public void ResetZoom() => Viewport = Viewport.Zoomed(1, BoardSize);

    /// <summary>
    /// The viewport at the start of a pan. The translation is measured from the drag start, so each
    /// update pans this origin rather than the current view. Without it, movements would add up.
    /// </summary>
    private CanvasViewport? panOrigin;

    /// <summary>Pans with the Pan tool (content follows the drag) or draws a selection box.</summary>
    public void DragChanged(CanvasPoint start, CanvasSize translation)
    {
        if (Tool == CanvasTool.Pan)
        {
            var origin = panOrigin ?? Viewport;
            panOrigin = origin;
            Viewport = origin.Panned(translation);
        }
        else
        {
            // Normalizes the box so that dragging up or left still has a positive size: start
            // (100, 50) with translation (-30, 20) gives x 70, y 50, width 30, height 20. The box
            // stays in view coordinates until DragEnded.
            SelectionBox = new CanvasRect(
                Math.Min(start.X, start.X + translation.Width),
                Math.Min(start.Y, start.Y + translation.Height),
                Math.Abs(translation.Width),
                Math.Abs(translation.Height));
        }
    }

    /// <summary>
    /// Replaces the node selection with the nodes inside the box, converted to world coordinates;
    /// it does not add to the old selection. Tool and sticky selection are left as they are.
    /// </summary>
    public void DragEnded(CanvasGraph graph)
    {
        panOrigin = null;
        if (SelectionBox is not { } box) return;
        SelectionBox = null;
        SelectedIds = graph.NodesIn(Viewport.World(box));
        SelectedEdgeId = null;
    }

    /// <summary>
    /// Like panOrigin, this is the view at the start of the gesture, because magnification is
    /// relative to the gesture start: a zoom of 1.5 with magnification 1.2 gives 1.8.
    /// </summary>
    private CanvasViewport? magnifyOrigin;

    public void MagnifyChanged(double magnification, CanvasPoint anchor)
    {
        var origin = magnifyOrigin ?? Viewport;
        magnifyOrigin = origin;
        Viewport = origin.Zoomed(origin.Zoom * magnification, anchor);
    }

    public void MagnifyEnded() => magnifyOrigin = null;

    /// <summary>Trackpad scrolling: pans, or zooms around <paramref name="location"/>.</summary>
    public void Scroll(CanvasSize delta, bool zooming, CanvasPoint location) =>
        Viewport = Viewport.Scrolled(delta, zooming, location);

    /// <summary>
    /// Dragging an unselected node moves only that node and leaves the selection alone. The screen
    /// translation is divided by zoom to get world units, so 40 points at zoom 2 gives 20. With
    /// snapping, CanvasSnap adjusts the offset and returns the guide lines to draw.
    /// </summary>
    public void NodeDragChanged(string id, CanvasSize translation, CanvasGraph graph, bool snaps)
    {
        IReadOnlyList<string> ids = SelectedIds.Contains(id) ? SelectedIds : [id];
        var raw = new CanvasSize(translation.Width / Viewport.Zoom, translation.Height / Viewport.Zoom);
        if (!snaps)
        {
            NodeDrag = new NodeDrag(ids, raw);
            return;
        }
        var (offset, guidesX, guidesY) = CanvasSnap.Offset(ids, raw, graph, Viewport.Zoom);
        NodeDrag = new NodeDrag(ids, offset) { GuidesX = guidesX, GuidesY = guidesY };
    }

    /// <summary>
    /// Returns the new origins for the caller to commit. The result is empty when there was no drag
    /// or the offset is zero, and ids that have left the graph are skipped.
    /// </summary>
    public IReadOnlyDictionary<string, CanvasPoint> NodeDragEnded(CanvasGraph graph)
    {
        var drag = NodeDrag;
        NodeDrag = null;
        var moved = new Dictionary<string, CanvasPoint>();
        if (drag == null || drag.Offset == CanvasSize.Zero) return moved;
        foreach (var id in drag.Ids)
            if (graph.Node(id) is { } node)
                moved[id] = Moved(node.Origin, drag.Offset);
        return moved;
    }

    /// <summary>The graph as drawn, with dragged nodes at their previewed positions.</summary>
    public CanvasGraph Displayed(CanvasGraph graph)
    {
        var drag = NodeDrag;
        if (drag == null || drag.Offset == CanvasSize.Zero) return graph;
        return graph with
        {
            Nodes = [.. graph.Nodes.Select(node => drag.Ids.Contains(node.Id)
                ? node with { Origin = Moved(node.Origin, drag.Offset) }
                : node)]
        };
    }

    private static CanvasPoint Moved(CanvasPoint origin, CanvasSize offset) =>
        new(origin.X + offset.Width, origin.Y + offset.Height);

    /// <summary>
    /// The wire end is stored in world coordinates, together with the node under the pointer, if
    /// any.
    /// </summary>
    public void WireChanged(WireKind kind, CanvasPoint point, string? hoverId) =>
        Wire = new Wire(kind, Viewport.World(point), hoverId);

    public Wire? WireEnded()
    {
        var wire = Wire;
        Wire = null;
        return wire;
    }

    /// <summary>
    /// Takes frame.Standardized and raises each side to at least WorkflowSticky.MinimumSize,
    /// keeping the origin. A frame that is too small therefore grows right and down.
    /// </summary>
    public void StickyFrameChanged(string id, CanvasRect frame)
    {
        var standardized = frame.Standardized;
        StickyFrame = (id, standardized with
        {
            Width = Math.Max(WorkflowSticky.MinimumSize.Width, standardized.Width),
            Height = Math.Max(WorkflowSticky.MinimumSize.Height, standardized.Height)
        });
    }

    public (string Id, CanvasRect Frame)? StickyFrameEnded()
    {
        var result = StickyFrame;
        StickyFrame = null;
        return result;
    }

    public IReadOnlyList<WorkflowSticky> Displayed(IReadOnlyList<WorkflowSticky> stickies)
    {
        if (StickyFrame is not { } moved) return stickies;
        return stickies
            .Select(sticky => sticky.Id == moved.Id ? sticky with { Origin = moved.Frame.Origin, Size = moved.Frame.Size } : sticky)
            .ToList();
    }

    /// <summary>
    /// Leaves pan, magnify and selection-box state alone; those end through their own Ended calls.
    /// It also closes the sticky text editor and stops sticky placement.
    /// </summary>
    public void CancelGestures()
    {
        NodeDrag = null;
        Wire = null;
        StickyFrame = null;
        IsPlacingSticky = false;
        EditingStickyId = null;
    }

    /// <summary>
    /// Selecting a sticky clears node and edge selection, so only one kind of selection is active
    /// at a time. Passing null only deselects the sticky.
    /// </summary>
    public void SelectSticky(string? id, bool editing = false)
    {
        SelectedStickyId = id;
        EditingStickyId = editing ? id : null;
        if (id == null) return;
        SelectedIds = [];
        SelectedEdgeId = null;
    }

    public void SelectEdge(string? id)
    {
        SelectedEdgeId = id;
        if (id == null) return;
        SelectedIds = [];
        SelectedStickyId = null;
        EditingStickyId = null;
    }

    /// <summary>
    /// The hit tolerance is in world units: 10 at zoom 1, and 20 at zoom 0.25, so edges stay easy
    /// to hit when zoomed out. A tap on empty space clears every selection.
    /// </summary>
    public void Tap(CanvasPoint point, CanvasGraph graph)
    {
        SelectedStickyId = null;
        EditingStickyId = null;
        var threshold = Math.Max(10, 5 / Viewport.Zoom);
        if (graph.EdgeAt(Viewport.World(point), threshold) is { } edge)
        {
            SelectedEdgeId = edge.Id;
            SelectedIds = [];
        }
        else
        {
            ClearSelection();
        }
    }

    /// <summary>Plain click selects one; Shift adds to or removes from the selection.</summary>
    public void Select(string id, bool additive = false)
    {
        if (!additive)
        {
            SelectedIds = [id];
        }
        else if (SelectedIds.Contains(id))
        {
            SelectedIds = [.. SelectedIds.Where(item => item != id)];
        }
        else
        {
            SelectedIds = [.. SelectedIds, id];
        }
        SelectedEdgeId = null;
        SelectedStickyId = null;
        EditingStickyId = null;
        CursorId = id;
    }

    public void ClearSelection()
    {
        SelectedIds = [];
        SelectedEdgeId = null;
        SelectedStickyId = null;
        EditingStickyId = null;
    }

    /// <summary>The node the Inspector follows: the most recent inspectable selection, if any.</summary>
    public string? InspectedId(CanvasGraph graph) =>
        SelectedIds.Count > 0 && graph.Node(SelectedIds[^1]) is { IsInspectable: true }
            ? SelectedIds[^1]
            : null;

    /// <summary>Pans so the node sits in the middle of the visible canvas.</summary>
    public void Focus(string id, CanvasGraph graph)
    {
        if (graph.Node(id) is not { } node) return;
        Select(id);
        if (BoardSize.Width > 0)
            Viewport = Viewport.Centered(node.Frame, BoardSize);
    }

    /// <summary>Drops selection, cursor, and preview state that a graph change left dangling.</summary>
    public void Prune(
        CanvasGraph graph,
        IReadOnlyList<WorkflowSticky>? stickies = null)
    {
        var ids = graph.Nodes.Select(node => node.Id).ToHashSet();
        SelectedIds = [.. SelectedIds.Where(ids.Contains)];
        if (CursorId != null && !ids.Contains(CursorId)) CursorId = null;
        if (SelectedEdgeId != null && graph.Edges.All(edge => edge.Id != SelectedEdgeId))
            SelectedEdgeId = null;
        if (stickies != null && SelectedStickyId != null && stickies.All(sticky => sticky.Id != SelectedStickyId))
        {
            SelectedStickyId = null;
            EditingStickyId = null;
        }
    }

    public void PlaceCursor(CanvasGraph graph)
    {
        // A cursor already in the graph stays, so menu rebuilds don't move it — the same
        // nodes arrive as new objects on every graph change.
        if (CursorId is { } current && graph.Node(current) != null) return;
        // Falls back to the most recent selection, then to the first node in traversal order, or
        // null for an empty graph.
        CursorId = SelectedIds.Count > 0 ? SelectedIds[^1] : graph.TraversalOrder.FirstOrDefault();
        RevealCursor(graph);
    }

    /// <summary>
    /// Moves by step along the traversal order and clamps at both ends, with no wraparound: with 5
    /// nodes at index 4, a step of +1 stays at 4. A missing cursor starts at the last node for
    /// negative steps and at the first otherwise.
    /// </summary>
    public void MoveCursor(int step, CanvasGraph graph)
    {
        var order = graph.TraversalOrder;
        if (order.Count == 0) return;
        var index = CursorId == null ? -1 : order.ToList().IndexOf(CursorId);
        CursorId = index < 0
            ? (step < 0 ? order[^1] : order[0])
            : order[Math.Min(order.Count - 1, Math.Max(0, index + step))];
        RevealCursor(graph);
    }

    /// <summary>
    /// Asks the viewport to scroll the cursor's node frame into view. It does nothing before the
    /// first layout or when the node is gone.
    /// </summary>
    private void RevealCursor(CanvasGraph graph)
    {
        if (CursorId == null || graph.Node(CursorId) is not { } node || BoardSize.Width <= 0) return;
        Viewport = Viewport.Revealing(node.Frame, BoardSize);
    }

    public void ActivateCursor()
    {
        if (CursorId != null)
            Select(CursorId);
    }

    /// <summary>First unwinds a gesture, then the selection; reports whether anything was canceled.</summary>
    public bool Cancel()
    {
        // Open gestures are undone first as a group, then sticky, edge and node selection one per
        // call, so repeated Escape presses unwind step by step.
        if (Wire != null || NodeDrag != null || IsPlacingSticky || EditingStickyId != null)
        {
            CancelGestures();
            return true;
        }
        if (SelectedStickyId != null)
        {
            SelectedStickyId = null;
            return true;
        }
        if (SelectedEdgeId != null)
        {
            SelectedEdgeId = null;
            return true;
        }
        if (SelectedIds.Count > 0)
        {
            SelectedIds = [];
            return true;
        }
        return false;
    }
}
