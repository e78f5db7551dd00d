using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.Core.Screen;

namespace Zenvivia.UI.Screen;

// The trail: where the pointer went and where the action happened, drawn in the
// overlay's accent. Desktop screen coordinates → view pixels; the overlay panel
// sizes the window to the trail's bounding box and places it.
public sealed class PointerTrailView : Control
{
    public static readonly StyledProperty<TrailPlacement?> PlacementProperty =
        AvaloniaProperty.Register<PointerTrailView, TrailPlacement?>(nameof(Placement));

    public static readonly StyledProperty<IBrush?> AccentProperty =
        AvaloniaProperty.Register<PointerTrailView, IBrush?>(nameof(Accent));

    // Desktop pixels per device-independent view unit of this window (the window size
    // is in Avalonia units; the drawing context scales back up to device pixels).
    public static readonly StyledProperty<double> PixelsPerPointProperty =
        AvaloniaProperty.Register<PointerTrailView, double>(nameof(PixelsPerPoint), 1.0);

    static PointerTrailView()
    {
        // A change to any of these three properties invalidates the visual, so Render runs again.
        AffectsRender<PointerTrailView>(PlacementProperty, AccentProperty, PixelsPerPointProperty);
    }

    public PointerTrailView()
    {
        IsHitTestVisible = false;
        // The accent follows the "Nk.Accent" resource, so theme changes redraw the trail.
        this.Bind(AccentProperty, this.GetResourceObservable("Nk.Accent"));
    }

    public TrailPlacement? Placement
    {
        get => GetValue(PlacementProperty);
        set => SetValue(PlacementProperty, value);
    }

    // Theme accent of the overlay frame — the trail speaks the same visual language.
    public IBrush? Accent
    {
        get => GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    public double PixelsPerPoint
    {
        get => GetValue(PixelsPerPointProperty);
        set => SetValue(PixelsPerPointProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        // Nothing is drawn without a placement, or when the accent is not a solid colour brush,
        // because every tint is built from its Color.
        if (Placement is not { } placement || Accent is not ISolidColorBrush accent)
        {
            return;
        }

        // A zero or negative scale would break the division, so it falls back to 1. At a scale of
        // 1.5, a point at X 300 is drawn at X 200.
        var scale = PixelsPerPoint > 0 ? PixelsPerPoint : 1;

        Point View(ScreenPoint point) => new(point.X / scale, point.Y / scale);
        IBrush Tint(double opacity) => new SolidColorBrush(accent.Color, opacity);

        var action = View(placement.ActionPoint);
        if (placement.HasTravel)
        {
            // Travel: the pointer joins the action with a dashed accent line, then a ring.
            var travel = new Pen(Tint(0.55), 2, new DashStyle([1, 3.5], 0), lineCap: PenLineCap.Round);
            // The dashed line runs from the first recorded point to the action point.
            context.DrawLine(travel, View(placement.Points[0]), action);
        }

        if (placement.DropPoint is { } drop)
        {
            // A drag is drawn as a solid 3-wide line from the action to the drop, and the drop
            // gets the filled ring.
            context.DrawLine(new Pen(accent, 3, lineCap: PenLineCap.Round), action, View(drop));
            Ring(context, View(drop), accent, filled: true);
        }

        // The action ring is filled only when there is no drop point, so only the gesture's last
        // point is ever filled.
        Ring(context, action, accent, filled: placement.DropPoint is null);

        if (placement.Kind == PointerKind.DoubleClick)
        {
            // A double click adds a second, unfilled ring at radius 19 and 60% accent, outside the
            // halo's outer edge at 14.
            context.DrawEllipse(null, new Pen(Tint(0.6), 2), action, 19, 19);
        }
    }

    // A point: white halo + accent ring. The final point of the gesture is a circle
    // that is FILLED in the same accent.
    private static void Ring(DrawingContext context, Point center, ISolidColorBrush accent, bool filled)
    {
        // The white halo pen is 5 wide and the accent pen is 3 wide, both at radius 11.5. The halo
        // spans 9 to 14 and the accent spans 10 to 13, so 1 unit of white shows on each side.
        context.DrawEllipse(null, new Pen(new SolidColorBrush(Colors.White, 0.9), 5), center, 11.5, 11.5);
        context.DrawEllipse(null, new Pen(accent, 3), center, 11.5, 11.5);
        if (filled)
        {
            // The fill radius of 10 reaches exactly the accent ring's inner edge (11.5 − 1.5).
            context.DrawEllipse(new SolidColorBrush(accent.Color, 0.28), null, center, 10, 10);
        }
    }
}

// A static preview of the control overlay: the controlled window with its label
// above it and its frame around it, fed by `ControlOverlayModel`.
public sealed class ControlOverlayPreview : Border
{
    /// <summary>
    /// The inner window has a 5-unit margin and the panel is 10 larger, so the frame view draws in
    /// a 5-unit rim on each side. For example, a 400×300 window gives a 410×310 framed panel.
    /// </summary>
    public ControlOverlayPreview(ControlOverlayModel model, Size windowSize)
    {
        Padding = new Thickness(24);
        this.Bind(BackgroundProperty, this.GetResourceObservable("Nk.Sidebar"));

        var window = new Border
        {
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(5),
        };
        window.Bind(BackgroundProperty, window.GetResourceObservable("Nk.Surface"));

        // The label sits above the window; the framed area is the window plus its
        // outer margin on every side.
        var column = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Left,
            DataContext = model,
        };
        // The label goes in first so it sits above the framed panel, 8 units apart. Both children
        // get the model through the column's DataContext.
        column.Children.Add(new ControlLabelView { HorizontalAlignment = HorizontalAlignment.Left });
        column.Children.Add(new Panel
        {
            Width = windowSize.Width + 10,
            Height = windowSize.Height + 10,
            Children = { window, new ControlFrameView() },
        });
        Child = column;
    }
}
