using System;
using Avalonia.Controls;
using Avalonia.Media;

namespace Zenvivia.UI.Kit;

/// <summary>A multi-line text box that wraps and takes Enter as a new line.</summary>
public class TextArea : TextBox
{
    public TextArea()
    {
        Classes.Add("field");
        AcceptsReturn = true;
        TextWrapping = TextWrapping.Wrap;
        MinHeight = 80;
    }

    protected override Type StyleKeyOverride => typeof(TextBox);
}
