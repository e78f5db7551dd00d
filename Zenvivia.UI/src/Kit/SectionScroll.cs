using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Zenvivia.UI.Kit;

/// <summary>The scrolling body of a section page, with the page's side padding.</summary>
public class SectionScroll : ScrollViewer
{
    public SectionScroll()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Padding = new Thickness(24, 0, 24, 24);
    }

    protected override Type StyleKeyOverride => typeof(ScrollViewer);
}
