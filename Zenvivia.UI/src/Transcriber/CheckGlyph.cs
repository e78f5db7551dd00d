using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Zenvivia.UI.Transcriber;

/// <summary>A 15×15 check box drawn as geometry: an outline, a tick, or a dash.</summary>
internal sealed class CheckGlyph : Control
{
    public static readonly StyledProperty<CheckState> StateProperty =
        AvaloniaProperty.Register<CheckGlyph, CheckState>(nameof(State));

    const double Side = 15;

    static CheckGlyph() => AffectsRender<CheckGlyph>(StateProperty);

    public CheckGlyph() => VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

    public CheckState State { get => GetValue(StateProperty); set => SetValue(StateProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => new(Side, Side);

    public override void Render(DrawingContext context)
    {
        IBrush accent = this.FindResource("Nk.Accent") as IBrush ?? Brushes.DodgerBlue;
        if (State == CheckState.Unchecked)
        {
            context.DrawRectangle(null, new Pen(this.FindResource("Nk.TextTertiary") as IBrush ?? Brushes.Gray, 1.2), new Rect(0.5, 0.5, Side - 1, Side - 1), 3.5, 3.5);
            return;
        }
        context.DrawRectangle(accent, null, new Rect(0, 0, Side, Side), 3.5, 3.5);
        var stroke = new Pen(Brushes.White, 1.5, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        if (State == CheckState.Mixed)
        {
            context.DrawLine(stroke, new Point(4, Side / 2), new Point(Side - 4, Side / 2));
            return;
        }
        context.DrawLine(stroke, new Point(4, 7.8), new Point(6.6, 10.3));
        context.DrawLine(stroke, new Point(6.6, 10.3), new Point(11, 5));
    }
}
