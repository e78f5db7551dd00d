/*
 * Holds a user control that exposes two double values, CaptionButtonsWidth and LeadingInset, as
 * Avalonia styled properties so that XAML can bind or style them. The CLR properties only forward
 * to GetValue and SetValue.
 */
using Avalonia;
using Avalonia.Controls;

namespace Zenvivia.UI.App;

public partial class RootView : UserControl
{
    public static readonly StyledProperty<double> CaptionButtonsWidthProperty =
        AvaloniaProperty.Register<RootView, double>(nameof(CaptionButtonsWidth));

    public static readonly StyledProperty<double> LeadingInsetProperty =
        AvaloniaProperty.Register<RootView, double>(nameof(LeadingInset));

    public RootView()
    {
        // Loads the control's content defined in its XAML file, so it must run before any named
        // child is used.
        InitializeComponent();
    }

    public double CaptionButtonsWidth
    {
        get => GetValue(CaptionButtonsWidthProperty);
        set => SetValue(CaptionButtonsWidthProperty, value);
    }

    public double LeadingInset
    {
        get => GetValue(LeadingInsetProperty);
        set => SetValue(LeadingInsetProperty, value);
    }
}
