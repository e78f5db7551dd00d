using Avalonia.Controls;

namespace Zenvivia.UI.Welcome;

/// <summary>What the window shows before it knows whether a session is stored.</summary>
public partial class WelcomeView : UserControl
{
    public WelcomeView() => InitializeComponent();
}
