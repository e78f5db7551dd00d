/*
 * Draws a 3-pixel rounded rim that ignores pointer input, follows whichever ControlOverlayModel is
 * its DataContext, and rebinds the rim to the warning brush while IsPaused is true, otherwise the
 * accent brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Zenvivia.UI.Screen;

/// <summary>The rim around the window; it changes colour when the work is paused.</summary>
public sealed class ControlFrameView : Border
{
    public ControlFrameView()
    {
        IsHitTestVisible = false;
        BorderThickness = new Thickness(3);
        CornerRadius = new CornerRadius(17);
        this.Bind(Border.BorderBrushProperty, this.GetResourceObservable("Nk.Accent"));
        DataContextChanged += (_, _) => Follow();
    }

    private ControlOverlayModel? followed;

    private void Follow()
    {
        // Detach from the previous model, so a replaced DataContext no longer repaints this rim.
        if (followed is not null) followed.PropertyChanged -= ModelChanged;
        followed = DataContext as ControlOverlayModel;
        if (followed is not null) followed.PropertyChanged += ModelChanged;
        Paint();
    }

    private void ModelChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other property changes leave the colour alone.
        if (e.PropertyName == nameof(ControlOverlayModel.IsPaused)) Paint();
    }

    private void Paint()
    {
        // Each call replaces the earlier brush binding.
        this.Bind(Border.BorderBrushProperty, this.GetResourceObservable(
            followed?.IsPaused == true ? "Nk.Warning" : "Nk.Accent"));
    }
}
