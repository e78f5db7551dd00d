/*
 * A two-state switch drawn as a rounded track holding a round knob. Pointer clicks, Space or
 * Enter, and automation all route to Toggle, which only raises Toggled with the requested value.
 * The look changes only when a caller sets IsOn. Changes to IsOn or the theme variant rerun Paint,
 * which rebinds the track and knob colours to theme resources and moves the knob to the left or
 * right edge.
 */
using System;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Zenvivia.UI.Local;

public sealed class FlatSwitch : Border
{
    public static readonly StyledProperty<bool> IsOnProperty =
        AvaloniaProperty.Register<FlatSwitch, bool>(nameof(IsOn));

    private readonly Ellipse knob = new()
    {
        Width = 18, Height = 18,
        Margin = new Thickness(2),
        VerticalAlignment = VerticalAlignment.Center,
    };

    private IDisposable? trackFill;
    private IDisposable? knobFill;
    /// <summary>
    /// Set by a left-button press and cleared on release or capture loss, so a release toggles only
    /// after a press that began on this control.
    /// </summary>
    private bool isPressed;

    static FlatSwitch()
    {
        IsOnProperty.Changed.AddClassHandler<FlatSwitch>((view, _) => view.Paint());
        // Dims the whole control to 45% opacity while disabled.
        InputElement.IsEnabledProperty.Changed.AddClassHandler<FlatSwitch>((view, _) =>
            view.Opacity = view.IsEnabled ? 1 : 0.45);
        InputElement.FocusableProperty.OverrideDefaultValue<FlatSwitch>(true);
    }

    public FlatSwitch()
    {
        Width = 38;
        Height = 22;
        // A radius of half the 22-pixel height gives the track round ends.
        CornerRadius = new CornerRadius(11);
        Cursor = new Cursor(StandardCursorType.Hand);
        VerticalAlignment = VerticalAlignment.Center;
        Child = knob;
        ActualThemeVariantChanged += (_, _) => Paint();
        Paint();
    }

    public bool IsOn
    {
        get => GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    public event EventHandler<bool>? Toggled;

    private void Toggle()
    {
        // Passes the opposite of the current value and leaves IsOn unchanged, so the handler must
        // set IsOn for the switch to move.
        Toggled?.Invoke(this, !IsOn);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        isPressed = true;
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!isPressed) return;
        isPressed = false;
        e.Handled = true;
        // Toggles only if the pointer is released inside the control's own bounds, so dragging off
        // before releasing cancels the click.
        if (new Rect(Bounds.Size).Contains(e.GetPosition(this))) Toggle();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        isPressed = false;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || e.Key is not (Key.Space or Key.Enter)) return;
        e.Handled = true;
        Toggle();
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    private void Paint()
    {
        // The previous resource bindings are disposed first, so repeated repaints don't stack
        // bindings on Background and Fill.
        trackFill?.Dispose();
        knobFill?.Dispose();
        trackFill = this.Bind(BackgroundProperty, this.GetResourceObservable(
            IsOn ? "Nk.Accent" : "Nk.HairlineStrong"));
        // The knob fill depends on the theme variant, which is why a theme change triggers a
        // repaint.
        bool light = ActualThemeVariant == ThemeVariant.Light;
        knobFill = knob.Bind(Shape.FillProperty, this.GetResourceObservable(
            light ? "Nk.Backdrop" : "Nk.Text"));
        knob.HorizontalAlignment = IsOn ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    }

    /// <summary>
    /// Reports the switch to assistive technology as a toggleable check box whose Toggle takes the
    /// same event path as a click.
    /// </summary>
    private sealed class Peer(FlatSwitch owner) : ControlAutomationPeer(owner), IToggleProvider
    {
        public ToggleState ToggleState => owner.IsOn ? ToggleState.On : ToggleState.Off;

        public void Toggle() => owner.Toggle();

        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.CheckBox;

        protected override bool IsContentElementCore() => true;

        protected override bool IsControlElementCore() => true;
    }
}
