using Avalonia;
using Avalonia.Controls;

namespace Zenvivia.UI.Kit;

/// <summary>
/// Tells a section's views whether the shell shows the section's own sidebar beside them. The value
/// is inherited, so it is set once on the host and read anywhere below it.
/// </summary>
public sealed class SectionSidebar
{
    public static readonly AttachedProperty<bool> IsVisibleProperty =
        AvaloniaProperty.RegisterAttached<SectionSidebar, Control, bool>("IsVisible", inherits: true);

    private SectionSidebar()
    {
    }

    public static bool GetIsVisible(Control control) => control.GetValue(IsVisibleProperty);

    public static void SetIsVisible(Control control, bool value) => control.SetValue(IsVisibleProperty, value);
}
