using System;
using Avalonia;
using Avalonia.Controls;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Kit;

/// <summary>A text box for filtering, with a magnifier in front and the placeholder "Поиск".</summary>
public class SearchField : TextBox
{
    public SearchField()
    {
        Classes.Add("field");
        PlaceholderText = "Поиск";
        InnerLeftContent = new Icon { Kind = IconKind.Search, Size = 14, Margin = new Thickness(8, 0, 0, 0) };
    }

    protected override Type StyleKeyOverride => typeof(TextBox);
}
