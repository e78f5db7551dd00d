/*
 * Maps each CanvasTone to resource keys for an ink colour and a soft background, and turns symbol
 * names into icon path data. Chip builds a 32 by 32 tile from both: a rounded plate tinted with
 * the soft key and opacity, with the icon drawn in the ink colour on top.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;
namespace Zenvivia.UI.Customization;

internal static class CanvasTones
{
    /// <summary>
    /// Applied to the whole plate behind a chip, so a full-strength ink colour reads only as a
    /// faint tint.
    /// </summary>
    public const double SoftOpacity = 0.14;

    public static string Ink(this CanvasTone tone) => tone switch
    {
        CanvasTone.Input => "AccentText",
        CanvasTone.Action => "Info",
        CanvasTone.Branch => "Warning",
        CanvasTone.Result => "Success",
        _ => "TextSecondary",
    };

    /// <summary>
    /// Input and the default use their own soft resources at full opacity; Action, Branch and
    /// Result reuse the ink colour and rely on SoftOpacity.
    /// </summary>
    public static (string, double) Soft(this CanvasTone tone) => tone switch
    {
        CanvasTone.Input => ("AccentSoft", 1.0),
        CanvasTone.Action => ("Info", SoftOpacity),
        CanvasTone.Branch => ("Warning", SoftOpacity),
        CanvasTone.Result => ("Success", SoftOpacity),
        _ => ("Selected", 1.0),
    };

    /// <summary>
    /// Название — SF Symbols, отображение — SVG; соответствия везде, где они уже записаны.
    /// </summary>
    public static string Symbol(string name) => name switch
    {
        "checkmark.rectangle" => "M5 4h14a2 2 0 0 1 2 2v12a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2z M8.5 12.2l2.4 2.4 4.6-5",
        "chevron.left.forwardslash.chevron.right" => "M8 7l-5 5 5 5 M16 7l5 5-5 5 M14 4l-4 16",
        _ => name,
    };

    /// <summary>
    /// KitIcons.Resolve receives the output of Symbol, so a name mapped there arrives already as
    /// path data; when no path comes back, Document, Search and Image get their own outline and
    /// every other kind shares the last one.
    /// </summary>
    public static string Outline(string name)
    {
        var (kind, path) = KitIcons.Resolve(Symbol(name));
        return path ?? kind switch
        {
            IconKind.Document => "M14 3H7a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V8z M14 3v5h5 M9 13h6 M9 17h6 M9 9h1",
            IconKind.Search => "M11 4a7 7 0 1 0 0 14 7 7 0 0 0 0-14z M20 20l-4-4",
            IconKind.Image => "M5 4h14a2 2 0 0 1 2 2v12a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2z M8.5 8a1.5 1.5 0 1 0 0 3 1.5 1.5 0 0 0 0-3z M21 15l-4.5-4.5L7 20",
            _ => "M3.5 6.5 5 8l3-3.5 M3.5 16.5 5 18l3-3.5 M12 7h8.5 M12 17h8.5",
        };
    }

    public static Panel Chip(string symbol, CanvasTone? tone)
    {
        // A null tone gets the same key and opacity as the default branch of Soft.
        var (soft, opacity) = tone is { } t ? t.Soft() : ("Selected", 1.0);
        var plate = new Border { CornerRadius = new CornerRadius(9), Opacity = opacity }.Res(Border.BackgroundProperty, soft);
        var icon = Ui.Icon(Symbol(symbol), 17, tone is { } t2 ? t2.Ink() : "TextSecondary", 1.2);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        // The plate is added first so the icon draws over it, and only the plate carries the
        // reduced opacity.
        return new Panel { Width = 32, Height = 32, VerticalAlignment = VerticalAlignment.Center, Children = { plate, icon } };
    }
}
