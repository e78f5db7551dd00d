using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using System.Collections.Generic;

namespace Zenvivia.UI.Voice;

/// <summary>
/// The bar level read-out the composer shows while a dictation runs.
/// Each bar's height is a gamma-eased (pow 0.72) level scaled 16pt above
/// a 2pt rest height. The newest levels fill the slots from the left, and
/// the remaining slots stay at rest height in a faint tint. While
/// recording, the newest bar takes the strong ink, the next few take
/// t0.88 and older ones t0.62; otherwise level bars use t0.42.
/// </summary>
public sealed class DictationWave : Control
{
    /// <summary>The bar is always this wide; only its height moves.</summary>
    private const double BarWidth = 3;
    /// <summary>Rest / floor height.</summary>
    public const double MinBar = 2;
    /// <summary>Ceiling height.</summary>
    public const double MaxBar = 18;

    private const double Gap = 2;
    /// <summary>Each arriving level is clamped up to this value.</summary>
    private const double IdleLevel = 0.05;
    /// <summary>How many bars behind the newest take the brighter fade while recording.</summary>
    private const int Trail = 4;

    public static readonly StyledProperty<IReadOnlyList<double>?> LevelsProperty =
        AvaloniaProperty.Register<DictationWave, IReadOnlyList<double>?>(nameof(Levels));

    /// <summary>
    /// Newest-last input levels. Only the trailing <c>n</c> (n = what
    /// <see cref="Render"/>'s geometry fits) are read.
    /// </summary>
    public IReadOnlyList<double>? Levels
    {
        get => GetValue(LevelsProperty);
        set => SetValue(LevelsProperty, value);
    }

    public static readonly StyledProperty<bool> IsRecordingProperty =
        AvaloniaProperty.Register<DictationWave, bool>(nameof(IsRecording));

    /// <summary>True while recording; drives the strong-ink newest bar and the fade.</summary>
    public bool IsRecording
    {
        get => GetValue(IsRecordingProperty);
        set => SetValue(IsRecordingProperty, value);
    }

    public static readonly StyledProperty<IBrush?> InkProperty =
        AvaloniaProperty.Register<DictationWave, IBrush?>(nameof(Ink));

    /// <summary>
    /// The level ink. Only the brush's solid colour and opacity are read;
    /// bars tint it with the fixed 0.12/0.42/0.62/0.88 opacities.
    /// Nothing is drawn unless it is a solid colour brush.
    /// </summary>
    public IBrush? Ink
    {
        get => GetValue(InkProperty);
        set => SetValue(InkProperty, value);
    }

    public static readonly StyledProperty<IBrush?> StrongInkProperty =
        AvaloniaProperty.Register<DictationWave, IBrush?>(nameof(StrongInk));

    /// <summary>
    /// The newest bar's ink while recording. Falls back to
    /// <see cref="Ink"/> when unset or not a solid colour brush.
    /// </summary>
    public IBrush? StrongInk
    {
        get => GetValue(StrongInkProperty);
        set => SetValue(StrongInkProperty, value);
    }

    static DictationWave()
    {
        AffectsRender<DictationWave>(LevelsProperty, IsRecordingProperty, InkProperty, StrongInkProperty);
    }

    /// <summary>
    /// One bar's height: the level clamped to [0.05, 1] (non-finite counts
    /// as silence), gamma-eased (pow 0.72), rounded to whole pixels.
    /// </summary>
    public static double BarHeight(double level)
    {
        // Math.Max returns NaN when given NaN, so non-finite input is mapped to 0 first. Quiet
        // input still gets a bar: level 0.05 gives 2 + 16 × 0.116 ≈ 3.85, so 4pt. Level 0.5 gives
        // 12pt and level 1 gives 18pt. Only empty slots sit at the 2pt rest height.
        var l = Math.Min(1.0, Math.Max(IdleLevel, double.IsFinite(level) ? level : 0.0));
        return Math.Round(MinBar + (MaxBar - MinBar) * Math.Pow(l, 0.72),
            MidpointRounding.AwayFromZero);
    }

    /// <summary>How many 3pt bars with 2pt gaps fit the live width (always ≥ 1).</summary>
    public static int Slots(double width) =>
        Math.Max(1, (int)((width + Gap) / (BarWidth + Gap)));

    /// <summary>
    /// The zero width means the bar count comes from whatever width layout assigns. With no width,
    /// Slots still yields one bar.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        // The composer sizes it explicitly in XAML.
        new(0, MaxBar);

    public override void Render(DrawingContext context)
    {
        // Tint needs a Color, so gradient or other brushes draw nothing.
        if (Ink is not ISolidColorBrush ink)
        {
            return;
        }
        var strong = StrongInk as ISolidColorBrush ?? ink;

        var barWidth = BarWidth;
        var stride = BarWidth + Gap;
        // Example: width 23 gives (23 + 2) / 5 = 5 bars, since 5 × 3 + 4 × 2 = 23.
        var slots = Slots(Bounds.Width);

        // The newest levels that fit, oldest first.
        var sample = Levels ?? Array.Empty<double>();
        var shown = Math.Min(sample.Count, slots);
        // This skips the oldest levels that do not fit. When fewer levels than slots exist, the
        // unfilled slots on the right stay at rest.
        var lead = sample.Count - shown;

        var totem1Mix = Tint(ink, 0.12);
        var totem2Mix = Tint(ink, 0.42);
        var totem3Mix = Tint(ink, 0.88);
        var totem3Fade = Tint(ink, 0.62);

        for (var i = 0; i < slots; i++)
        {
            var height = i < shown ? BarHeight(sample[lead + i]) : MinBar;
            // Bars are centred vertically. The 18pt ceiling matches the measured height.
            var rect = new Rect(i * stride, (Bounds.Height - height) / 2, barWidth, height);
            IBrush brush;
            if (i >= shown)
            {
                brush = totem1Mix;
            }
            else if (!IsRecording)
            {
                brush = totem2Mix;
            }
            else
            {
                // Depth 0 is the newest bar. Depths 1 to 4 use the 0.88 tint and deeper bars use
                // 0.62.
                var fadeDepth = shown - 1 - i;
                brush = fadeDepth == 0
                    ? (IBrush)strong
                    : fadeDepth <= Trail
                        ? totem3Mix
                        : totem3Fade;
            }
            // A radius of 1.5 is half the 3pt width, which gives the bars fully rounded ends.
            context.DrawRectangle(brush, null, rect, 1.5, 1.5);
        }
    }

    /// <summary>
    /// The brush's own opacity is multiplied in, so an ink at 0.5 opacity makes the 0.42 tint 0.21.
    /// </summary>
    private static ImmutableSolidColorBrush Tint(ISolidColorBrush brush, double opacity) =>
        new(brush.Color, brush.Opacity * opacity);
}
