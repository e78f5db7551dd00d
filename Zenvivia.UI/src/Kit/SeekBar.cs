using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Zenvivia.UI.Kit;

/// <summary>
/// A playback track: the played part filled up to <see cref="Value"/> of <see cref="Maximum"/>.
/// Pressing or dragging on it hands the position under the pointer to <see cref="Scrubbed"/>; the
/// owner moves <see cref="Value"/> once the player has followed.
/// </summary>
public class SeekBar : Control
{
    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<SeekBar, double>(nameof(Maximum));

    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<SeekBar, double>(nameof(Value));

    private bool dragging;

    static SeekBar() => AffectsRender<SeekBar>(MaximumProperty, ValueProperty);

    public SeekBar()
    {
        Height = 16;
        Cursor = new Cursor(StandardCursorType.Hand);
        Focusable = true;
    }

    public double Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>Called with the position in seconds the user picked.</summary>
    public Action<double>? Scrubbed { get; set; }

    /// <summary>The value at <paramref name="x"/> on a track <paramref name="width"/> wide, clamped to the track.</summary>
    public static double Position(double x, double width, double maximum) =>
        width <= 0 || maximum <= 0 ? 0 : Math.Clamp(x / width, 0, 1) * maximum;

    /// <summary>How much of the track is played, 0 to 1.</summary>
    public static double Fraction(double value, double maximum) =>
        maximum <= 0 ? 0 : Math.Clamp(value / maximum, 0, 1);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        dragging = true;
        e.Pointer.Capture(this);
        Scrub(e.GetPosition(this).X);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (dragging)
            Scrub(e.GetPosition(this).X);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        dragging = false;
        e.Pointer.Capture(null);
    }

    private void Scrub(double x)
    {
        if (Maximum <= 0)
            return;
        Scrubbed?.Invoke(Position(x, Bounds.Width, Maximum));
    }

    public override void Render(DrawingContext context)
    {
        var track = this.TryFindResource("Nk.Hairline", ActualThemeVariant, out var hairline) && hairline is IBrush h ? h : Brushes.Gray;
        var fill = this.TryFindResource("Nk.Accent", ActualThemeVariant, out var accent) && accent is IBrush a ? a : Brushes.DodgerBlue;
        var middle = Bounds.Height / 2;
        context.DrawRectangle(track, null, new Rect(0, middle - 2, Bounds.Width, 4), 2, 2);
        var played = Bounds.Width * Fraction(Value, Maximum);
        context.DrawRectangle(fill, null, new Rect(0, middle - 2, played, 4), 2, 2);
        context.DrawEllipse(fill, null, new Point(played, middle), 5, 5);
    }
}
