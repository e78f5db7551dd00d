using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace Zenvivia.UI.Design;

/// <summary>The brand mark as a filled shape (a plain placeholder outline: two linked rounded links).</summary>
public class BrandMark : Shape
{
    static BrandMark() => AffectsGeometry<BrandMark>(BoundsProperty);

    protected override Geometry CreateDefiningGeometry()
    {
        var width = Bounds.Width > 0 ? Bounds.Width : 54;
        var height = Bounds.Height > 0 ? Bounds.Height : 36;
        var group = new GeometryGroup { FillRule = FillRule.NonZero };
        group.Children.Add(new RectangleGeometry(new Rect(0, 0, width * 0.62, height), height / 2, height / 2));
        group.Children.Add(new RectangleGeometry(new Rect(width * 0.38, height * 0.2, width * 0.62, height * 0.8), height * 0.4, height * 0.4));
        return group;
    }
}
