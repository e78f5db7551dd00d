using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Kit;

/// <summary>A list or page still loading: the brand loader in the middle.</summary>
public class LoadingState : Border
{
    public LoadingState()
    {
        Padding = new Thickness(24);
        var loader = new BrandLoader { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        loader[!BrandLoader.ForegroundProperty] = new DynamicResourceExtension("Nk.TextTertiary");
        Child = loader;
    }

    protected override Type StyleKeyOverride => typeof(Border);
}
