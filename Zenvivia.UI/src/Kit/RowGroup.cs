using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Zenvivia.UI.Kit;

/// <summary>A rounded card of rows, one under another.</summary>
public class RowGroup : ItemsControl
{
    public RowGroup()
    {
        Classes.Add("rowGroup");
        CornerRadius = new CornerRadius(10);
        BorderThickness = new Thickness(1);
        this[!BackgroundProperty] = new DynamicResourceExtension("Nk.Surface");
        this[!BorderBrushProperty] = new DynamicResourceExtension("Nk.Hairline");
        ClipToBounds = true;
    }

    protected override Type StyleKeyOverride => typeof(ItemsControl);
}
