using Avalonia;
using Avalonia.Controls;

namespace Zenvivia.UI.Design;

/// <summary>
/// Runs a control's frame callback on every animation frame while the control is in the visual tree,
/// skipping frames while it is not visible.
/// </summary>
internal sealed class AnimationFrames
{
    private readonly Visual owner;
    private readonly Action frame;
    private bool animating;

    public AnimationFrames(Visual owner, Action frame)
    {
        this.owner = owner;
        this.frame = frame;
        owner.AttachedToVisualTree += (_, _) =>
        {
            animating = true;
            RequestFrame();
        };
        owner.DetachedFromVisualTree += (_, _) => animating = false;
    }

    private void RequestFrame() =>
        TopLevel.GetTopLevel(owner)?.RequestAnimationFrame(_ =>
        {
            if (!animating)
                return;
            if (owner.IsEffectivelyVisible)
                frame();
            RequestFrame();
        });
}
