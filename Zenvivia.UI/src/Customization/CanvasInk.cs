using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Zenvivia.Core.Customization;

namespace Zenvivia.UI.Customization;

/// <summary>The canvas painter's cache of brushes and laid-out text, created once per owning control.</summary>
/// <remarks>
/// Drawing has to stay cheap while a preview is animating, so the same words are not laid out again while they are
/// cached. Brushes are resolved through the application's tokens so the canvas follows the shared palette rather
/// than defining another one.
/// </remarks>
internal sealed class CanvasInk
{
    private Control owner;
    private readonly Dictionary<string, IBrush> brushes;
    private readonly Dictionary<(string text, double size, FontWeight weight, IBrush fill, double width, bool wraps), FormattedText> texts;
    private readonly Dictionary<string, Geometry> icons;
    private FontFamily? font;

    /// <summary>A cache owned by <paramref name="owner"/>.</summary>
    /// <param name="owner">The control whose lifetime bounds the cache.</param>
    public CanvasInk(Control owner)
    {
        this.owner = owner;
        brushes = new Dictionary<string, IBrush>();
        texts = new Dictionary<(string text, double size, FontWeight weight, IBrush fill, double width, bool wraps), FormattedText>();
        icons = new Dictionary<string, Geometry>();
    }

    /// <summary>Discards everything, as when the control's theme changes.</summary>
    public void Reset()
    {
        brushes.Clear();
        // Cached text holds brush instances, which are replaced after a reset.
        texts.Clear();
        // Icons are keyed by symbol alone and are kept.
        font = null;
    }

    /// <summary>The brush for a <c>Nk.*</c> resource, or <see cref="Brushes.Transparent"/>.</summary>
    /// <param name="token">The resource's key.</param>
    public IBrush Brush(string token)
        => brushes.TryGetValue(token, out IBrush? brush)
            ? brush
            : brushes[token] = owner.TryFindResource("Nk." + token, owner.ActualThemeVariant, out object? resource) && resource is IBrush found ? found : Brushes.Transparent;

    /// <summary>A token brush, worn back to <paramref name="opacity"/>.</summary>
    /// <param name="token">The resource's key.</param>
    /// <param name="opacity">The opacity, in <c>[0, 1]</c>.</param>
    public IBrush Brush(string token, double opacity)
    {
        if (opacity >= 1)
            return Brush(token);
        string key = token + "@" + opacity.ToString(CultureInfo.InvariantCulture);
        if (brushes.TryGetValue(key, out IBrush? found))
            return found;
        // Tokens that resolve to a non-solid brush are faded from transparent.
        Color color = Brush(token) is ISolidColorBrush solid ? solid.Color : Colors.Transparent;
        return brushes[key] = new SolidColorBrush(color, color.A / 255d * opacity).ToImmutable();
    }

    /// <summary>A brush for a fixed hue, which a theme does not repaint (keycaps, letters).</summary>
    /// <param name="rgb">Packed <c>0xRRGGBB</c>.</param>
    /// <param name="opacity">The brush's own opacity.</param>
    public IBrush Fixed(uint rgb, double opacity = 1)
    {
        string key = $"#{rgb:X6}@{opacity.ToString(CultureInfo.InvariantCulture)}";
        return brushes.TryGetValue(key, out IBrush? found)
            ? found
            : brushes[key] = new SolidColorBrush(Color.FromUInt32(0xFF000000u | rgb), opacity).ToImmutable();
    }

    /// <summary>The preview's font, resolved once.</summary>
    private FontFamily Font => font ??= owner.TryFindResource("Nk.Font", owner.ActualThemeVariant, out object? resource) && resource is FontFamily found ? found : FontFamily.Default;

    /// <summary>A line of text, laid out to the width given, cached by the words and the ink it is drawn in.</summary>
    /// <param name="text">The words.</param>
    /// <param name="size">The size, in design units.</param>
    /// <param name="weight">Its weight.</param>
    /// <param name="brush">Its ink.</param>
    /// <param name="width">The width it wraps or trims to, in design units.</param>
    public FormattedText Line(string text, double size, FontWeight weight, IBrush brush, double width)
        => Text(text, size, weight, brush, width, false);

    /// <summary>A wrapping paragraph within a <paramref name="width"/>×<paramref name="height"/> cell.</summary>
    /// <param name="text">The words.</param>
    /// <param name="size">The size, in design units.</param>
    /// <param name="brush">Its ink.</param>
    /// <param name="width">The width it wraps to, in design units.</param>
    /// <param name="height">The height it must clear, in design units.</param>
    public FormattedText Paragraph(string text, double size, IBrush brush, double width, double height)
    {
        FormattedText laid = Text(text, size, FontWeight.Regular, brush, width, true);

        // Height is not part of the key. It is set on the shared cached instance on every call.
        laid.MaxTextHeight = Math.Max(1, height);
        return laid;
    }

    /// <summary>Lays out, or returns the previously laid-out, text.</summary>
    /// <param name="text">The words.</param>
    /// <param name="size">The size, in design units.</param>
    /// <param name="weight">Its weight.</param>
    /// <param name="brush">Its ink.</param>
    /// <param name="width">The width it wraps or trims to, in design units.</param>
    /// <param name="wraps">Whether it wraps to <paramref name="width"/>, or is trimmed to one line of it.</param>
    private FormattedText Text(string text, double size, FontWeight weight, IBrush brush, double width, bool wraps)
    {
        (string, double, FontWeight, IBrush, double, bool) key = (text, size, weight, brush, Math.Round(width, 1), wraps);

        if (texts.TryGetValue(key, out FormattedText? found))
            return found;
        // Past 600 entries the whole cache is dropped rather than trimmed, which bounds memory at
        // the cost of laying everything out again.
        if (texts.Count > 600)
            texts.Clear();
        FormattedText laidOut = new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(Font, FontStyle.Normal, weight, FontStretch.Normal), size, brush)
        {
            MaxTextWidth = Math.Max(1, width),
            Trimming = TextTrimming.CharacterEllipsis,
        };
        // Limiting a line to one row makes the ellipsis trim it instead of wrapping it.
        if (!wraps)
            laidOut.MaxLineCount = 1;
        return texts[key] = laidOut;
    }

    /// <summary>Draws a glyph graduated like Material Symbols, <paramref name="size"/> design units across, stroked.</summary>
    /// <param name="context">Where it is drawn.</param>
    /// <param name="symbol">A key of <see cref="CanvasTones.Outline"/>.</param>
    /// <param name="center">Its centre, in design units from the canvas's centre.</param>
    /// <param name="size">Its width, in design units.</param>
    /// <param name="brush">Its ink.</param>
    /// <param name="stroke">The stroke weight it is drawn at, in design units.</param>
    public void DrawIcon(DrawingContext context, string symbol, CanvasPoint center, double size, IBrush brush, double stroke)
    {
        // Written as a negation so that NaN is rejected along with zero and negatives.
        if (!(size > 0))
            return;
        if (!icons.TryGetValue(symbol, out Geometry? geometry))
            icons[symbol] = geometry = Geometry.Parse(CanvasTones.Outline(symbol));
        // Icon paths are drawn on a 24-unit grid, so a 36-unit icon scales by 1.5. The pen's width
        // is divided by the same scale so that it comes out at `stroke` design units: a stroke of
        // 2 at scale 1.5 becomes a pen of about 1.33 before scaling.
        double scale = size / 24;

        // The scale is applied before the translation, so the offset stays in design units.
        // Subtracting half the size moves the grid's corner so the icon is centred on `center`.
        using (context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(center.X - size / 2, center.Y - size / 2)))
            context.DrawGeometry(null, new Pen(brush, stroke / scale, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), geometry);
    }
}
