using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Zenvivia.UI.App;

namespace Zenvivia.UI.Settings;

/// <summary>The small miniature of a window that each appearance is previewed with.</summary>
/// <remarks>The preview is drawn rather than shown as an image, so it cannot go stale while the rest
/// of the application follows the operating system.</remarks>
public sealed class ThemeTile : Control
{
    public static readonly StyledProperty<AppearanceChoice> ChoiceProperty =
        AvaloniaProperty.Register<ThemeTile, AppearanceChoice>(nameof(Choice), AppearanceChoice.System);

    /// <summary>The rendered size. Fixed rather than stretch-to-fit so the three tiles line up, and
    /// small enough that the row of them reads as one choice.</summary>
    private const double TileWidth = 84.0;
    /// <summary>
    /// 84 by 63 is a 4:3 tile.
    /// </summary>
    private const double TileHeight = 63.0;

    /// <summary>
    /// Changing Choice repaints only; the size never depends on it, so no remeasure is needed.
    /// </summary>
    static ThemeTile() => AffectsRender<ThemeTile>(ChoiceProperty);

    /// <summary>The appearance whose window this tile depicts.</summary>
    public AppearanceChoice Choice
    {
        get => GetValue(ChoiceProperty);
        set => SetValue(ChoiceProperty, value);
    }

    /// <summary>
    /// Ignores the offered size, so the tile stays 84 by 63 even when less space is available.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(TileWidth, TileHeight);

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(0, 0, TileWidth, TileHeight);
        // Rounds every corner at radius 10, backdrop included; each scene draws inside this clip.
        using var clip = context.PushClip(new RoundedRect(bounds, 10.0));

        switch (Choice)
        {
            case AppearanceChoice.Light:
                Scene(context, ScenePalette.Light);
                break;
            case AppearanceChoice.Dark:
                Scene(context, ScenePalette.Dark);
                break;
            case AppearanceChoice.Glass:
                Scene(context, ScenePalette.Glass);
                break;
            // Covers System and any value without a case of its own.
            default:
                // Each half depicts the window it selects, clipped to its own half.
                Scene(context, ScenePalette.Light);
                // 42 is half of TileWidth (84 / 2); the split is written out, so it shifts
                // off-centre if the width changes.
                using (context.PushClip(new Rect(42, 0, 42, TileHeight)))
                {
                    Scene(context, ScenePalette.Dark);
                }

                break;
        }
    }

    /// <summary>One window: an outlined pane, a sidebar, a request bubble, the reply's strokes and
    /// the composer — enough structure that the choices are told apart at a glance.</summary>
    private static void Scene(DrawingContext context, ScenePalette palette)
    {
        context.FillRectangle(
            palette.Backdrop, new Rect(0, 0, TileWidth, TileHeight), 0f);

        // Inset 6 on every side: 72 by 51 at (6, 6), so its right edge is 78 and its bottom 57.
        var pane = new Rect(6, 6, TileWidth - 12, TileHeight - 12);
        var stroke = new SolidColorBrush(palette.Stroke);
        var edge = new Pen(stroke);

        using (context.PushClip(new RoundedRect(pane, 6.0)))
        {
            var sidebar = new Rect(pane.X, pane.Y, 16.0, pane.Height);
            context.FillRectangle(
                new SolidColorBrush(palette.Sidebar), sidebar, 0f);

            // The "new chat" pill: soft, which is what the style is.
            var pill = new Rect(sidebar.X + 3.0, sidebar.Y + 5.0, sidebar.Width - 6.0, 5.0);
            // One fixed colour for every palette, not taken from ScenePalette.
            context.DrawRectangle(
                new SolidColorBrush(Color.FromRgb(0xB0, 0x9F, 0xC0)), null,
                new RoundedRect(pill, 2.0),
                default);

            var ink = new SolidColorBrush(palette.Text, 0.5);
            for (var i = 0; i < 2; i++)
            {
                // Two strokes under the pill, at y 21 and 27.
                context.DrawRectangle(
                    ink, null,
                    new RoundedRect(new Rect(
                        pill.X, pill.Y + 10.0 + i * 6.0, pill.Width, 3.0), 2.0),
                    default);
            }

            // A 1-wide divider at x 22, in the same brush as the outline.
            context.FillRectangle(
                stroke,
                new Rect(sidebar.Right, pane.Y, 1.0, pane.Height),
                0f);

            // The page behind the bubbles is the theme's window-content colour (FR-A1-5); filled
            // rectangles snap fractional edges, so the stated sRGB component is what is sampled.
            var page = new Rect(sidebar.Right + 1.0, pane.Y, pane.Right - sidebar.Right - 1.0, pane.Height);
            context.FillRectangle(
                new SolidColorBrush(palette.Window), page, 0f);

            // Inset 4 in the page: x 27, y 10, width 47; every later row hangs off this rectangle.
            var content = new Rect(page.X + 4.0, page.Y + 4.0, page.Width - 8.0, 5.0);
            // The request bubble is right-aligned: 34 wide, ending at 74, so starting at 40.
            context.DrawRectangle(
                new SolidColorBrush(palette.Sidebar), null,
                new RoundedRect(new Rect(
                    content.Right - 34.0, content.Y, 34.0, content.Height), 3.0),
                default);

            var assistant = new SolidColorBrush(palette.Text, 0.55);
            var textLength = content.Width;
            // Two full-width reply strokes and a short one, at y 18, 22 and 26.
            var widths = new[] { textLength, textLength, 34.0 };
            for (var i = 0; i < widths.Length; i++)
            {
                context.DrawRectangle(
                    assistant, null,
                    new RoundedRect(new Rect(
                        content.X, content.Y + 8.0 + i * 4.0, widths[i], 2.0), 1.0),
                    default);
            }

            // Sits 4 above the pane's bottom: y 47, height 6.
            var composer = new Rect(content.X, pane.Bottom - 4.0 - 6.0, content.Width, 6.0);
            context.DrawRectangle(
                null, edge, new RoundedRect(composer.Deflate(0.5), 4.0), default);
            // Send dot of radius 2, centred 3 in from the composer's right end.
            context.DrawEllipse(
                new SolidColorBrush(palette.Send), null, new Point(composer.Right - 3.0, composer.Center.Y), 2.0, 2.0);
        }

        // Drawn after the pane clip is released, so the outline lies over the content and is not
        // cut by it.
        context.DrawRectangle(
            null, edge, new RoundedRect(pane.Deflate(0.5), 6.0), default);
    }

    /// <summary>The colours one window is drawn with.</summary>
    private sealed record ScenePalette(IBrush Backdrop, Color Window, Color Sidebar, Color Stroke, Color Text, Color Send)
    {
        /// <summary>
        /// Rgb scales each fraction by 255 and rounds: 0.969 gives 247, 0.478 gives 122, an alpha
        /// of 0.14 gives 36. Inputs are expected in 0–1; the byte cast does not clamp.
        /// </summary>
        public static readonly ScenePalette Light = new(
            new SolidColorBrush(Rgb(0.969, 0.973, 0.980)),
            Colors.White,
            Rgb(0.969, 0.973, 0.980),
            Rgb(0.914, 0.929, 0.949),
            Rgb(0.478, 0.482, 0.486),
            Rgb(0.110, 0.118, 0.145));

        public static readonly ScenePalette Dark = new(
            new SolidColorBrush(Rgb(0.145, 0.153, 0.188)),
            Rgb(0.110, 0.118, 0.145),
            Rgb(0.145, 0.153, 0.188),
            Rgb(0.184, 0.192, 0.227),
            Rgb(0.600, 0.631, 0.686),
            Colors.White);

        // Glass sits over a request-message-gradient field rather than a flat page, so its preview
        // carries one: a tile painted flat would misstate what the theme shows.
        public static readonly ScenePalette Glass = new(
            new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Rgb(0.42, 0.38, 0.98), 0.0),
                    new GradientStop(Rgb(0.16, 0.46, 0.96), 0.5),
                    new GradientStop(Rgb(0.62, 0.34, 0.94), 1.0),
                },
            },
            Rgb(0.110, 0.118, 0.145),
            Rgb(0.110, 0.118, 0.145, 0.8),
            Rgb(1, 1, 1, 0.14),
            Rgb(1, 1, 1, 0.75),
            Colors.White);

        /// <summary>From a sRGB-encoded fraction to the 8-bit colour it names.</summary>
        private static Color Rgb(double red, double green, double blue, double alpha = 1.0) =>
            Color.FromArgb(
                (byte)Math.Round(alpha * 255.0),
                (byte)Math.Round(red * 255.0),
                (byte)Math.Round(green * 255.0),
                (byte)Math.Round(blue * 255.0));
    }
}
