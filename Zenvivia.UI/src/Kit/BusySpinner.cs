using System;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Kit;

/// <summary>The small inline waiting indicator beside a busy caption.</summary>
public class BusySpinner : BrandLoader
{
    public BusySpinner()
    {
        IsLarge = false;
        this[!ForegroundProperty] = new DynamicResourceExtension("Nk.TextSecondary");
    }
}
