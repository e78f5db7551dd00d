/*
 * Draws a scenario diagram and turns pointer, pinch and keyboard input into edits, sending each
 * edit to the scenario model or its canvas model by node, link or sticky id. A left press
 * hit-tests a Target and keeps it in pressed for the whole gesture. Moves past that target's
 * threshold become Drag calls, and the release becomes Drop after a drag or Tap otherwise; wire
 * gestures from ports and edge handles go through WireMoved and WireDropped, which check
 * connections against the model. Render builds a fresh CanvasPainter from model, canvas and hover
 * state on every pass, and the key handlers move the cursor, nudge nodes, zoom, cancel and delete
 * stickies.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Zenvivia.Core;
using Zenvivia.Core.Customization;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Холст сценария: отрисовка схемы и правки указателем и клавишами. Цель правки
/// ищется по точке, а сами правки уходят в модель по идентификаторам.
/// </summary>
internal sealed class CanvasBoard : Control
{
    /// <summary>
    /// model owns the graph, stickies and structural edits; canvas owns viewport, selection and
    /// in-progress gesture state; ink is handed to every painter and rebuilt on theme change.
    /// </summary>
    private readonly ScenarioModel model;
    private readonly ScenarioCanvasModel canvas;
    private readonly CanvasInk ink;

    // Шаг и ручка порта, над которыми сейчас стоит указатель.
    private string? hoveredId;
    private string? hoveredPortId;

    // Цель ищется при нажатии и держится весь жест. Перетаскивание начинается только
    // тогда, когда указатель ушёл от точки нажатия дальше порога цели.
    private Target? pressed;
    private Point pressPoint;
    private bool isDragging;

    // Два быстрых нажатия на одну заметку подряд считаются двойным. Прошлое нажатие
    // помнится по заметке и моменту; перетаскивание заметки его сбрасывает.
    private (string Id, DateTimeOffset At)? lastStickyTap;

    public CanvasBoard(ScenarioModel model)
    {
        this.model = model;
        canvas = model.Canvas;
        ink = new CanvasInk(this);
        // Focusable is needed for the key and focus overrides below to receive anything;
        // ClipToBounds keeps drawing inside the board.
        Focusable = true;
        ClipToBounds = true;
        AutomationProperties.SetName(this, "Схема сценария");

        // Любая перемена модели или холста — перерисовка.
        Reactive.Watch<CanvasBoard>(this, [model, canvas], static board => board.InvalidateVisual());

        // Размер холста нужен модели: по нему ставится вид при открытии и вписывается схема.
        SizeChanged += (_, e) => canvas.SetBoardSize(new CanvasSize(e.NewSize.Width, e.NewSize.Height), model.CanvasGraph);

        // Перья зависят от темы, и при её смене собираются заново.
        ActualThemeVariantChanged += (_, _) =>
        {
            ink.Reset();
            InvalidateVisual();
        };

        // Щипок двумя пальцами и щипок на трекпаде — масштаб.
        GestureRecognizers.Add(new PinchGestureRecognizer());
        // Direct plus Bubble routing catches pinch events raised on the board itself as well as
        // those bubbling up from inside it.
        AddHandler(InputElement.PinchEvent, OnPinch, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(InputElement.PinchEndedEvent, (_, _) => canvas.MagnifyEnded(), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(InputElement.PointerTouchPadGestureMagnifyEvent, OnTouchPadMagnify, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Only copies coordinates into the core point type; no viewport conversion happens here, so
    /// the result stays in screen points.
    /// </summary>
    private static CanvasPoint C(Point point) => new(point.X, point.Y);

    protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Other buttons leave the event unhandled and do not touch any gesture fields.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Щелчок забирает фокус: клавиши ходят по схеме, а не по панели редактирования.
        Focus();
        pressPoint = e.GetPosition(this);
        // The target is fixed at press time; later moves never re-hit-test, even if the pointer
        // passes over something else.
        pressed = HitTest(C(pressPoint));
        isDragging = false;
        // Capture keeps move and release events coming to the board after the pointer leaves its
        // bounds.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var point = e.GetPosition(this);
        if (pressed is not { } target)
        {
            Hover(C(point));
            return;
        }

        // Translation is the total offset from the press point, not the step since the last move,
        // so every Drag call receives the cumulative offset. Example: press at (100,100), pointer
        // now at (103,104) gives (3,4), length 5.
        var translation = new CanvasSize(point.X - pressPoint.X, point.Y - pressPoint.Y);
        if (!isDragging)
        {
            // Length 5 from the example passes the Node threshold 3 and the Sticky threshold 4;
            // below threshold the move is ignored. Once isDragging is set it stays set even if the
            // pointer returns near the press point.
            if (Math.Sqrt(translation.Width * translation.Width + translation.Height * translation.Height) < target.Threshold)
            {
                return;
            }

            isDragging = true;
        }

        Drag(target, C(point), translation, e.KeyModifiers);
    }

    protected override void OnPointerReleased(Avalonia.Input.PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (pressed is not { } target)
        {
            return;
        }

        // State is copied and cleared before capture is released, so if releasing capture raises
        // capture-lost, that handler finds no gesture and cannot drop a second time.
        var dragged = isDragging;
        pressed = null;
        isDragging = false;
        e.Pointer.Capture(null);

        if (dragged)
        {
            Drop(target);
        }
        else
        {
            // Tap uses the release position, not the press position.
            Tap(target, C(e.GetPosition(this)), e.KeyModifiers, e.Pointer.Type);
        }

        e.Handled = true;
    }

    // Указатель ушёл с доски без нажатия — подсветка и подсказка гаснут.
    protected override void OnPointerExited(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // During a captured gesture, leaving the board keeps the hover state.
        if (pressed is null)
        {
            SetHover(null, null, null);
        }
    }

    // Захват потерян посреди жеста — начатое перетаскивание завершается как отпускание.
    protected override void OnPointerCaptureLost(Avalonia.Input.PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (pressed is not { } target)
        {
            return;
        }

        // A press that never became a drag is simply discarded here: no Tap fires.
        var dragged = isDragging;
        pressed = null;
        isDragging = false;
        if (dragged)
        {
            Drop(target);
        }
    }

    // Что под указателем — ручка порта, ручка связи или шаг, — то и в подсказке.
    private void Hover(CanvasPoint point)
    {
        // Same priority as HitTest: port first, then edge handle, then node. Stickies are not
        // checked, so hovering over a sticky clears the hover and the tip.
        var graph = Graph;
        var port = PortAt(point, graph);
        var handle = port is null ? EdgeHandleAt(point, graph) : null;
        var node = port is null && handle is null ? NodeAt(point, graph) : null;
        string? tip = null;
        if (port is not null)
        {
            tip = "Потяните к другому шагу, чтобы соединить их. На пустое место — чтобы добавить шаг из библиотеки.";
        }
        else if (handle is not null)
        {
            tip = "Потяните к другому шагу, чтобы перенести связь. На пустое место — чтобы отсоединить.";
        }
        else if (node is not null)
        {
            // OfType drops a null warning, so a node without one shows only its description;
            // otherwise the two are separated by a blank line.
            tip = string.Join("\n\n", new[] { CanvasDescriptions.Tooltip(node), model.ToolWarning(node.Id) }.OfType<string>());
        }

        SetHover(node?.Id, port, tip);
    }

    private void SetHover(string? node, string? port, string? tip)
    {
        // Redraws only when the hovered ids actually change, not on every pointer move.
        if (hoveredId != node || hoveredPortId != port)
        {
            hoveredId = node;
            hoveredPortId = port;
            InvalidateVisual();
        }

        if (!Equals(ToolTip.GetTip(this), tip))
        {
            ToolTip.SetTip(this, tip);
        }
    }

    private void OnPinch(object? _, PinchEventArgs e)
    {
        var origin = e.ScaleOrigin;
        canvas.MagnifyChanged(e.Scale, C(new Point(origin.X, origin.Y)));
        e.Handled = true;
    }

    // Каждое событие щипка на трекпаде — отдельный шаг масштаба, и сразу же его конец.
    private void OnTouchPadMagnify(object? _, PointerDeltaEventArgs e)
    {
        var origin = e.GetPosition(this);
        // Delta.X is treated as a relative change: 0.05 becomes a factor of 1.05. Each trackpad
        // event is reported to the canvas as a complete magnify gesture.
        canvas.MagnifyChanged(1 + e.Delta.X, C(new Point(origin.X, origin.Y)));
        canvas.MagnifyEnded();
        e.Handled = true;
    }

    // --- Цели ---

    // Порядок: ручка порта, ручка выбранной связи, шаг, затем заметки сверху вниз.
    // У выбранной заметки при правке сначала проверяются углы.
    private Target HitTest(CanvasPoint point)
    {
        // Ports and edge handles are tested in screen points, node frames in world points inside
        // NodeAt.
        var graph = Graph;
        if (PortAt(point, graph) is { } port)
        {
            return new Target.Port(port);
        }

        if (EdgeHandleAt(point, graph) is { } handle)
        {
            return new Target.EdgeHandle(handle);
        }

        if (NodeAt(point, graph) is { } node)
        {
            return new Target.Node(node.Id);
        }

        // Reversed so the last displayed sticky, drawn on top, is hit first.
        foreach (var sticky in Enumerable.Reverse(canvas.Displayed(model.Stickies)))
        {
            // rect is the sticky frame in screen points; targets carry it as RestFrame so later
            // drags offset it in screen units.
            var rect = canvas.Viewport.Screen(sticky.Frame);
            // Corner grips exist only on the selected sticky and only while structure is editable,
            // so the StickyCorner drag case needs no edit check of its own.
            if (canvas.SelectedStickyId == sticky.Id && model.CanEditStructure)
            {
                // Each pair is (right, bottom); all four corners are tried before the body.
                foreach (var grip in new[] { (false, false), (true, false), (false, true), (true, true) })
                {
                    var corner = new CanvasPoint(grip.Item1 ? rect.MaxX : rect.MinX, grip.Item2 ? rect.MaxY : rect.MinY);
                    // An 11-point square around each corner, reaching outside the rect. Example:
                    // corner at (200,150) and press at (208,141) gives offsets 8 and 9, so the
                    // corner wins over the body.
                    if (Math.Abs(point.X - corner.X) <= 11 && Math.Abs(point.Y - corner.Y) <= 11)
                    {
                        return new Target.StickyCorner(sticky.Id, rect, grip.Item1, grip.Item2);
                    }
                }
            }

            if (rect.Contains(point))
            {
                return new Target.Sticky(sticky.Id, rect);
            }
        }

        // Nothing hit: a drag goes to the canvas drag methods and a tap to canvas.Tap or sticky
        // placement.
        return new Target.Empty();
    }

    /// <summary>
    /// Hit tests and drawing use the canvas's displayed view of the graph, while edit calls below
    /// pass model.CanvasGraph.
    /// </summary>
    private CanvasGraph Graph => canvas.Displayed(model.CanvasGraph);

    public override void Render(DrawingContext context)
    {
        var graph = Graph;
        var editing = model.CanEditStructure;
        // Outside editing the set stays empty, so no port handles are drawn.
        IReadOnlySet<string> portIds = new HashSet<string>();
        (CanvasPoint, CanvasPoint)? wire = null;

        if (editing)
        {
            if (canvas.Wire is { } drag)
            {
                // Пока тянется провод, ручки портов видны у всех шагов.
                portIds = graph.Nodes.Select(node => node.Id).ToHashSet();
                wire = WireEnds(drag, graph);
            }
            else
            {
                // Without a wire, handles show on selected nodes, the hovered node and the node
                // whose port is hovered.
                portIds = canvas.SelectedIds
                    .Concat(new[] { hoveredId, hoveredPortId }.OfType<string>()).ToHashSet();
            }
        }

        // Guide lists fall back to empty when no node drag is active, and the wire target is shown
        // only while editing.
        new CanvasPainter(ink)
        {
            Graph = graph,
            Viewport = canvas.Viewport,
            SelectedIds = canvas.SelectedIds.ToHashSet(),
            SelectedEdgeId = canvas.SelectedEdgeId,
            InvalidIds = model.InvalidNodeIds,
            HoveredId = hoveredId,

            // Курсор клавиатуры виден, только пока доска в фокусе.
            CursorId = IsFocused ? canvas.CursorId : null,

            Stickies = canvas.Displayed(model.Stickies),
            SelectedStickyId = canvas.SelectedStickyId,
            EditingStickyId = canvas.EditingStickyId,

            WarnedIds = model.WarnedNodeIds,

            PortIds = portIds,
            Wire = wire,
            WireTargetId = editing ? canvas.Wire?.HoverId : null,
            GuidesX = canvas.NodeDrag?.GuidesX ?? [],
            GuidesY = canvas.NodeDrag?.GuidesY ?? [],

            ShowsEdgeHandles = editing && canvas.SelectedEdgeId != null,
            ShowsStickyHandles = editing,

            SelectionBox = canvas.SelectionBox,
        }.Draw(context, Bounds.Size);
    }

    // Концы провода: у новой связи — от низа исходного шага до указателя; у переносимой
    // связи — от указателя до неподвижного конца её маршрута.
    private static (CanvasPoint, CanvasPoint)? WireEnds(Wire wire, CanvasGraph graph)
    {
        // Returns null when the source node or the moved edge's route is missing, and then no wire
        // is drawn. A new link starts at the bottom middle of the source frame.
        switch (wire.Kind)
        {
            case WireKind.NewLink link when graph.Node(link.Source) is { } source:
                return (new CanvasPoint(source.Frame.MidX, source.Frame.MaxY), wire.Point);
            case WireKind.MoveTarget move when EdgeRoute(move.Link, graph) is { } route:
                return (route.Origin, wire.Point);
            case WireKind.MoveSource moved when EdgeRoute(moved.Link, graph) is { } route:
                return (wire.Point, route.End);
        }

        return null;
    }

    /// <summary>
    /// Null when no edge has this id or the graph yields no route for it.
    /// </summary>
    private static CanvasRoute? EdgeRoute(string key, CanvasGraph graph) =>
        graph.Edges.FirstOrDefault(edge => edge.Id == key) is { } found ? graph.Route(found) : null;

    /// <summary>
    /// Euclidean distance with an inclusive edge: a point exactly on the radius counts.
    /// </summary>
    private static bool Within(CanvasPoint point, CanvasPoint center, double radius) =>
        Math.Sqrt((point.X - center.X) * (point.X - center.X) + (point.Y - center.Y) * (point.Y - center.Y)) <= radius;

    /// <summary>
    /// Ports respond only while editing, within 14 screen points of the port centre; when two
    /// overlap, LastOrDefault picks the later node in the list.
    /// </summary>
    private string? PortAt(CanvasPoint point, CanvasGraph graph) => !model.CanEditStructure ? null
        : graph.Nodes.LastOrDefault(node => Within(point, canvas.Viewport.Screen(CanvasPainter.PortCenter(node.Frame)), 14))?.Id;

    // Ручки концов выбранной связи: у острия — перенос приёмника, у начала — перенос источника.
    private WireKind? EdgeHandleAt(CanvasPoint point, CanvasGraph graph)
    {
        // Null unless editing is allowed, an edge is selected, that edge is in the displayed graph
        // and it has a route.
        if (!model.CanEditStructure || canvas.SelectedEdgeId is not { } id
            || graph.Edges.FirstOrDefault(edge => edge.Id == id) is not { } selected
            || graph.Route(selected) is not { } route)
        {
            return null;
        }

        // The tip is tested first, so when both ends lie within 12 points of the pointer, the
        // press moves the target end.
        if (Within(point, canvas.Viewport.Screen(route.Tip), 12))
        {
            return new WireKind.MoveTarget(id);
        }

        return Within(point, canvas.Viewport.Screen(route.Origin), 12) ? new WireKind.MoveSource(id) : null;
    }

    private CanvasNode? NodeAt(CanvasPoint point, CanvasGraph graph)
    {
        // The screen point is converted to world so node frames can be compared directly.
        var world = canvas.Viewport.World(point);

        // Верхний видимый шаг — тот, что позже в порядке обхода.
        return Enumerable.Reverse(graph.TraversalOrder).Select(graph.Node).FirstOrDefault(node => node is not null && node.Frame.Contains(world));
    }

    // --- Жест ---

    private void Drag(Target target, CanvasPoint point, CanvasSize translation, KeyModifiers modifiers)
    {
        // Cases guarded by CanEditStructure match nothing when editing is off, so dragging a node
        // or sticky then does nothing rather than falling through to Empty.
        switch (target)
        {
            case Target.Node node when model.CanEditStructure:
                // The last argument is true unless Alt is held.
                canvas.NodeDragChanged(node.Id, translation, model.CanvasGraph, !modifiers.HasFlag(KeyModifiers.Alt));
                break;
            case Target.Empty:
                canvas.DragChanged(C(pressPoint), translation);
                break;
            case Target.Port port:
                if (model.Graph is { } graph && graph.Node(port.NodeId) is { } source)
                {
                    // The port is chosen from model.Graph on every move through AvailablePort for
                    // the source node.
                    WireMoved(new WireKind.NewLink(port.NodeId, graph.AvailablePort(source)), point);
                }

                break;
            case Target.EdgeHandle handle:
                WireMoved(handle.Kind, point);
                break;
            case Target.Sticky sticky when model.CanEditStructure:
                // Dragging a sticky clears the remembered tap, so a tap right after the drag is
                // not taken as a double tap.
                lastStickyTap = null;
                Focus();
                canvas.SelectSticky(sticky.Id, editing: false);
                // New frame is the press-time screen frame shifted by the total translation, then
                // converted back to world.
                canvas.StickyFrameChanged(sticky.Id, canvas.Viewport.World(sticky.RestFrame.OffsetBy(translation.Width, translation.Height)));
                break;
            case Target.StickyCorner corner:
                canvas.StickyFrameChanged(corner.Id, canvas.Viewport.World(Stretched(corner, translation)));
                break;
        }
    }

    // Рамка заметки при растяжении за угол; противоположный угол стоит на месте,
    // а размер не меньше наименьшего размера заметки в текущем масштабе.
    private CanvasRect Stretched(Target.StickyCorner corner, CanvasSize translation)
    {
        // Minimum size is scaled by zoom because the rest frame and translation are in screen
        // points.
        var zoom = canvas.Viewport.Zoom;
        var minWidth = WorkflowSticky.MinimumSize.Width * zoom;
        var minHeight = WorkflowSticky.MinimumSize.Height * zoom;
        var rest = corner.RestFrame;

        var x = rest.MinX;
        var y = rest.MinY;
        double width;
        if (corner.Right)
        {
            width = Math.Max(minWidth, rest.Width + translation.Width);
        }
        else
        {
            // Worked case, top-left grip, rest (100,100,200,150), translation (50,30), minimum
            // below the results: width 150 and x = 300 − 150 = 150; height 120 and y = 250 − 120 =
            // 130. The right and bottom edges stay put even when the minimum clamps.
            width = Math.Max(minWidth, rest.Width - translation.Width);
            x = rest.MaxX - width;
        }

        double height;
        if (corner.Bottom)
        {
            height = Math.Max(minHeight, rest.Height + translation.Height);
        }
        else
        {
            height = Math.Max(minHeight, rest.Height - translation.Height);
            y = rest.MaxY - height;
        }

        return new CanvasRect(x, y, width, height);
    }

    private void Drop(Target target)
    {
        switch (target)
        {
            // NodeDragEnded supplies the final positions that MoveNodes applies; with editing off
            // the drop does nothing.
            case Target.Node when model.CanEditStructure:
                model.MoveNodes(canvas.NodeDragEnded(model.CanvasGraph));
                break;
            case Target.Empty:
                canvas.DragEnded(model.CanvasGraph);
                break;
            case Target.Port or Target.EdgeHandle:
                WireDropped();
                break;
            case Target.Sticky or Target.StickyCorner:
                // Applies only when the canvas reports a finished frame and the sticky still
                // exists in the model. Origin is always replaced, Size only when a resize changed
                // it.
                if (canvas.StickyFrameEnded() is (var id, var frame)
                    && model.Stickies.FirstOrDefault(item => item.Id == id) is { } sticky)
                {
                    var next = sticky with { Origin = frame.Origin };
                    if (frame.Size != next.Size)
                    {
                        next = next with { Size = frame.Size };
                    }

                    model.UpdateSticky(next);
                }

                break;
        }
    }

    // Второе нажатие на ту же заметку в пределах системного интервала двойного нажатия
    // считается двойным.
    private void Tap(Target target, CanvasPoint point, KeyModifiers modifiers, Avalonia.Input.PointerType pointer)
    {
        // Taps on ports, edge handles and sticky corners match no case and do nothing.
        switch (target)
        {
            case Target.Node node:
                // Shift is passed as the second argument of SelectNode; the keyboard path passes
                // false.
                model.SelectNode(node.Id, modifiers.HasFlag(KeyModifiers.Shift));
                break;
            case Target.Empty:
                // Sticky placement mode lasts for one tap on empty space; the new sticky goes at
                // the tap's world point.
                if (canvas.IsPlacingSticky)
                {
                    canvas.IsPlacingSticky = false;
                    model.AddSticky(canvas.Viewport.World(point));
                }
                else
                {
                    canvas.Tap(point, model.CanvasGraph);
                }

                break;
            case Target.Sticky sticky:
                var now = DateTimeOffset.UtcNow;
                // The double-tap window comes from platform settings for this pointer type,
                // falling back to 500 ms.
                var window = this.GetPlatformSettings()?.GetDoubleTapTime(pointer) ?? TimeSpan.FromMilliseconds(500);
                // Example: taps on sticky a at 0 ms and 300 ms with a 500 ms window give a double
                // tap, which opens editing if structure is editable. The record is then cleared,
                // so a third tap starts over; a tap on another sticky replaces the record.
                if (lastStickyTap is (var last, var at)
                    && last == sticky.Id && now - at < window)
                {
                    lastStickyTap = null;
                    canvas.SelectSticky(sticky.Id, model.CanEditStructure);
                }
                else
                {
                    lastStickyTap = (sticky.Id, now);
                    canvas.SelectSticky(sticky.Id, editing: false);
                }

                break;
        }
    }

    // --- Провод ---

    private void WireMoved(WireKind kind, CanvasPoint point)
    {
        // The candidate comes from model.CanvasGraph at the pointer's world position; the value
        // passed on is that node's id, and only when the connection is valid.
        var candidate = model.CanvasGraph.NodeAt(canvas.Viewport.World(point))?.Id;
        string? hoverPort = null;
        if (candidate is not null && model.Graph is { } graph)
        {
            // New link: source and port to candidate. Moved target: the link keeps its source and
            // port and the candidate becomes its target, with the link's own id passed as the
            // fourth argument. Moved source: valid if any port of the candidate can reach the
            // link's target. A missing link gives false.
            var valid = kind switch
            {
                WireKind.NewLink link => model.CanConnect(link.Source, link.Port, candidate, null),
                WireKind.MoveTarget move when graph.Link(move.Link) is { } link =>
                    model.CanConnect(link.Source, link.Port, candidate, move.Link),
                WireKind.MoveSource moved when graph.Link(moved.Link) is { } link =>
                    graph.Node(candidate) is { } node && graph.Ports(node).Any(port
                        => model.CanConnect(candidate, port, link.Target, moved.Link)),
                _ => false,
            };
            if (valid)
            {
                hoverPort = candidate;
            }
        }

        canvas.WireChanged(kind, point, hoverPort);
    }

    private void WireDropped()
    {
        // Null from WireEnded means no wire was in progress, so the drop does nothing.
        if (canvas.WireEnded() is not { Point: var point, Kind: var kind })
        {
            return;
        }

        // The drop node is found again here; the hover validity from WireMoved is not consulted.
        var target = model.CanvasGraph.NodeAt(point)?.Id;
        switch (kind)
        {
            case WireKind.NewLink link:
                // Пустое место: библиотека шагов, чтобы добавить шаг с этой связью.
                if (target is null)
                {
                    // The library receives the (source, port) pair of the new link.
                    model.OpenLibrary((link.Source, link.Port));
                }
                // Провод на свой же шаг ничего не делает.
                else if (target != link.Source)
                {
                    model.Connect(link.Source, link.Port, target);
                }

                break;
            case WireKind.MoveTarget move:
                if (target is null)
                {
                    // Dropping either end on empty space removes the link with this status text.
                    model.RemoveLink(move.Link, "Связь отсоединена.");
                }
                else
                {
                    // For a moved target the node goes in the last position; for a moved source,
                    // in the middle. The end that stays is passed as null.
                    model.Reroute(move.Link, null, target);
                }

                break;
            case WireKind.MoveSource moved:
                if (target is null)
                {
                    model.RemoveLink(moved.Link, "Связь отсоединена.");
                }
                else
                {
                    model.Reroute(moved.Link, target, null);
                }

                break;
        }
    }

    // --- Клавиатура ---

    protected override void OnGotFocus(FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        // Placing the cursor on focus makes keyboard navigation start from a node.
        canvas.PlaceCursor(model.CanvasGraph);

        // Курсор клавиатуры рисуется только при фокусе.
        InvalidateVisual();
    }

    protected override void OnLostFocus(FocusChangedEventArgs e)
    {
        base.OnLostFocus(e);
        // Redraw so the painter receives a null cursor.
        InvalidateVisual();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // A key already handled by the base class or a child is left alone.
        if (e.Handled)
        {
            return;
        }

        var modifiers = e.KeyModifiers;
        switch (e.Key)
        {
            // This Alt case has to precede the plain arrow case, or Alt+arrow would move the
            // cursor instead. The key stays unhandled when Nudge declines.
            case Key.Left or Key.Right or Key.Up or Key.Down when modifiers.HasFlag(KeyModifiers.Alt):
                e.Handled = Nudge(e.Key, modifiers.HasFlag(KeyModifiers.Shift));
                break;
            case Key.Left or Key.Up or Key.Right or Key.Down:
                // Вправо и вниз — к следующему шагу, влево и вверх — к предыдущему.
                canvas.MoveCursor(e.Key is Key.Right or Key.Down ? 1 : -1, model.CanvasGraph);
                e.Handled = true;
                break;
            case Key.Enter or Key.Space:
                // Without a cursor node, Enter and Space stay unhandled.
                if (canvas.CursorId is { } id)
                {
                    model.SelectNode(id, false);
                    e.Handled = true;
                }

                break;
            case Key.Escape:
                // Escape first dismisses a message; only when there is none does canvas.Cancel
                // decide whether the key was used.
                if (model.CanvasMessage is not null)
                {
                    model.DismissCanvasMessage();
                    e.Handled = true;
                    break;
                }

                e.Handled = canvas.Cancel();
                break;
            case Key.Delete or Key.Back:
                // Only a selected sticky that is not being text-edited is deleted, so Delete and
                // Backspace while typing in a sticky are left alone.
                if (model.CanEditStructure && canvas.SelectedStickyId is { } stickyKey
                    && canvas.EditingStickyId is null)
                {
                    model.DeleteSticky(stickyKey);
                    e.Handled = true;
                }

                break;
            default:
                // Масштаб — клавишами без модификаторов.
                if (modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Meta) || modifiers.HasFlag(KeyModifiers.Alt))
                {
                    return;
                }

                // The typed symbol is preferred; KeyText maps physical keys when no symbol
                // arrived, and unknown keys stay unhandled.
                var symbol = e.KeySymbol ?? KeyText(e.Key);
                switch (symbol) {
                    case "+" or "=":
                        canvas.ZoomIn();
                        break;
                    case "-":
                        canvas.ZoomOut();
                        break;
                    case "0":
                        canvas.Fit(model.CanvasGraph);
                        break;
                    case "1":
                        canvas.ResetZoom();
                        break;
                    default:
                        return;
                }

                e.Handled = true;
                break;
        }
    }

    // Символ по самой клавише, когда символ нажатия не пришёл.
    private static string? KeyText(Key key) => key switch
    {
        Key.OemPlus or Key.Add => "+",
        Key.OemMinus or Key.Subtract => "-",
        Key.D0 or Key.NumPad0 => "0",
        Key.D1 or Key.NumPad1 => "1",
        _ => null,
    };

    // Сдвиг выбранных шагов стрелкой на десять пунктов, с Shift — на сорок.
    private bool Nudge(Key key, bool far)
    {
        // Returns false when editing is off or nothing is selected, leaving the key unhandled.
        if (!model.CanEditStructure || canvas.SelectedIds.Count == 0)
        {
            return false;
        }

        var step = far ? 40.0 : 10;
        var (x, y) = key switch
        {
            Key.Left => (-step, 0d),
            Key.Right => (step, 0d),
            Key.Up => (0d, -step),
            _ => (0d, step),
        };
        // Targets are computed from model.CanvasGraph origins; selected ids missing from it are
        // skipped. Example: origin (120,80) with Shift+Alt+Left becomes (80,80).
        var graph = model.CanvasGraph;
        var moved = new Dictionary<string, CanvasPoint>();
        foreach (var id in canvas.SelectedIds)
        {
            if (graph.Node(id) is { } node)
            {
                moved[id] = new CanvasPoint(node.Origin.X + x, node.Origin.Y + y);
            }
        }

        // All moves go to the model in a single MoveNodes call.
        model.MoveNodes(moved);
        return true;
    }

    // Цель жеста и её порог начала перетаскивания в пунктах экрана.
    private abstract record Target(double Threshold)
    {
        /// <summary>
        /// Thresholds are screen-point distances from the press point: 3 for empty space and nodes,
        /// 2 for ports and edge handles, 4 for sticky bodies, 1 for corners. RestFrame is the
        /// sticky's screen rect at press time.
        /// </summary>
        public sealed record Empty() : Target(3);

        public sealed record Node(string Id) : Target(3);

        public sealed record Port(string NodeId) : Target(2);

        public sealed record EdgeHandle(WireKind Kind) : Target(2);

        public sealed record Sticky(string Id, CanvasRect RestFrame) : Target(4);

        public sealed record StickyCorner(string Id, CanvasRect RestFrame, bool Right, bool Bottom) : Target(1);
    }
}
