using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Zenvivia.UI.Design;

/// <summary>A text line with a light band sweeping across it, for short "thinking" captions.</summary>
public class ShimmerText : TextBlock
{
    private readonly DateTime started = DateTime.UtcNow;
    private readonly AnimationFrames frames;

    public ShimmerText() => frames = new AnimationFrames(this, Sweep);

    protected override Type StyleKeyOverride => typeof(TextBlock);

    private void Sweep()
    {
        var ink = this.TryFindResource("Nk.TextSecondary", ActualThemeVariant, out var found) && found is ISolidColorBrush solid
            ? solid.Color
            : Colors.Gray;
        // The band crosses the text once every 1.6 s.
        var phase = (DateTime.UtcNow - started).TotalSeconds / 1.6 % 1 * 1.6 - 0.3;
        Foreground = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(ink, Math.Clamp(phase - 0.15, 0, 1)),
                new GradientStop(Color.FromArgb(255, 255, 255, 255), Math.Clamp(phase, 0, 1)),
                new GradientStop(ink, Math.Clamp(phase + 0.15, 0, 1)),
            },
        };
    }
}
