using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Zenvivia.UI.Transcriber;

/// <summary>
/// One line of small text that shows the first of its variants that fits the width it is given,
/// and the last one, trimmed, when none does.
/// </summary>
internal sealed class FittingText : TextBlock
{
    readonly IReadOnlyList<string> variants;

    public FittingText(double fontSize, double lineHeight, IReadOnlyList<string> variants)
    {
        this.variants = variants;
        FontSize = fontSize;
        LineHeight = lineHeight;
        MaxLines = 1;
        TextTrimming = TextTrimming.CharacterEllipsis;
        Text = variants.Count > 0 ? variants[0] : "";
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var typeface = new Typeface(FontFamily, FontStyle, FontWeight);
        var chosen = variants.FirstOrDefault(variant =>
            new Avalonia.Media.TextFormatting.TextLayout(variant, typeface, FontSize, Foreground).Width <= availableSize.Width)
            ?? (variants.Count > 0 ? variants[^1] : "");
        if (Text != chosen) Text = chosen;
        return base.MeasureOverride(availableSize);
    }
}
