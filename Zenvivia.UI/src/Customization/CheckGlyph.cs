/*
 * Draws a 15-pixel check box glyph in one of three looks: an outlined empty square, an
 * accent-filled square with a white check mark, or the filled square with a white dash. IsOn and
 * IsMixed choose the look, and IsMixed wins when both are set. Accent fills the square and Outline
 * strokes the empty border.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Zenvivia.UI.Customization;

// The check mark is drawn as geometry rather than a font glyph.
// Deliberately not an Avalonia CheckBox.
internal sealed class CheckGlyph : Control
{
    public static readonly StyledProperty<bool> IsOnProperty =
        AvaloniaProperty.Register<CheckGlyph, bool>(nameof(IsOn));

    // Tri-state toggles draw a dash.
    public static readonly StyledProperty<bool> IsMixedProperty =
        AvaloniaProperty.Register<CheckGlyph, bool>(nameof(IsMixed));

    public static readonly StyledProperty<IBrush?> AccentProperty =
        AvaloniaProperty.Register<CheckGlyph, IBrush?>(nameof(Accent));
    public static readonly StyledProperty<IBrush?> OutlineProperty =
        AvaloniaProperty.Register<CheckGlyph, IBrush?>(nameof(Outline));

    /// <summary>
    /// Edge length in device-independent pixels. The measured size, the outline, the dash and the
    /// check all derive from it.
    /// </summary>
    const double Side = 15;

    static CheckGlyph()
    {
        // Without this, setting IsOn or a brush would not repaint the glyph until something else
        // invalidated it.
        AffectsRender<CheckGlyph>(IsOnProperty, IsMixedProperty, AccentProperty, OutlineProperty);
    }

    public CheckGlyph()
    {
        Ui.Res(this, AccentProperty, "Accent");
        Ui.Res(this, OutlineProperty, "TextTertiary");
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
    }

    public bool IsOn { get => GetValue(IsOnProperty); set => SetValue(IsOnProperty, value); }
    public bool IsMixed { get => GetValue(IsMixedProperty); set => SetValue(IsMixedProperty, value); }
    public IBrush? Accent { get => GetValue(AccentProperty); set => SetValue(AccentProperty, value); }
    public IBrush? Outline { get => GetValue(OutlineProperty); set => SetValue(OutlineProperty, value); }

    /// <summary>
    /// Always asks for 15 by 15, whatever space is offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(Side, Side);

    public override void Render(DrawingContext context)
    {
        // Inset by half a pixel so a 14-wide outline stroke stays inside the 15-pixel box instead
        // of being clipped at its edges.
        var bounds = new Rect(0.5, 0.5, Side - 1, Side - 1);
        if (!IsOn && !IsMixed)
        {
            context.DrawRectangle(null, new Pen(Outline, 1.2), bounds, 3.5, 3.5);
            return;
        }
        context.DrawRectangle(Accent, null, new Rect(0, 0, Side, Side), 3.5, 3.5);
        var stroke = new Pen(Brushes.White, 1.5, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        if (IsMixed)
        {
            // The dash runs from x 4 to x 11 at y 7.5, centred across the box.
            context.DrawLine(stroke, new Point(4, Side / 2), new Point(Side - 4, Side / 2));
            return;
        }
        var check = new StreamGeometry();
        using (var figure = check.Open())
        {
            // An open, stroke-only figure: a short stroke down to 6.6,10.3, then a longer one up
            // to 11,5.
            figure.BeginFigure(new Point(4, 7.8), false);
            figure.LineTo(new Point(6.6, 10.3));
            figure.LineTo(new Point(11, 5));
            figure.EndFigure(false);
        }
        context.DrawGeometry(null, stroke, check);
    }
}
