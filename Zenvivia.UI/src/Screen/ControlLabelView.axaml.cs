using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Zenvivia.UI.Screen;

/// <summary>The Label under the control.</summary>
public partial class ControlLabelView : UserControl
{
    public ControlLabelView()
    {
        // Loads the markup, whose bindings expect a ControlOverlayModel as DataContext.
        AvaloniaXamlLoader.Load(this);
    }
}
