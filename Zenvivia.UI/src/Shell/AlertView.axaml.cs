using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace Zenvivia.UI.Shell;

/// <summary>
/// The alert, shown over the window while one is open.
/// </summary>
public partial class AlertView : UserControl
{
    public AlertView() => InitializeComponent();

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Focus goes to the dismiss button each time the alert appears, so Enter or Escape closes
        // it.
        if (change.Property == IsVisibleProperty && IsVisible) DismissButton.Focus();
    }
}
