using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace Zenvivia.UI.Design;

/// <summary>The app icon drawn at <see cref="Size"/> (a plain placeholder: a rounded tile with the mark).</summary>
public class AppIconArtwork : Control
{
    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<AppIconArtwork, double>(nameof(Size), 32);

    static AppIconArtwork() => AffectsMeasure<AppIconArtwork>(SizeProperty);

    public double Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(Size, Size);

    public override void Render(DrawingContext context)
    {
        var tile = new Rect(0, 0, Size, Size);
        context.DrawRectangle(new SolidColorBrush(Palette.Color("Accent", ThemeVariant.Dark)), null, tile, Size * 0.22, Size * 0.22);
        var mark = Size * 0.18;
        context.DrawEllipse(Brushes.White, null, new Point(Size * 0.4, Size / 2), mark, mark);
        context.DrawEllipse(new SolidColorBrush(Colors.White, 0.6), null, new Point(Size * 0.62, Size / 2), mark, mark);
    }
}
