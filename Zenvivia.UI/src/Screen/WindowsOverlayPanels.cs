using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Zenvivia.Core.Screen;
using Zenvivia.Core.Screen.Windows;

namespace Zenvivia.UI.Screen;

// The control overlay on Windows: label, frame and trail are tiny topmost windows,
// without decorations, taskbar entries or activation. The frame window is sized in
// desktop pixels and transparent in its content; it is click-through.
[SupportedOSPlatform("windows")]
public sealed class WindowsOverlayPanels : IOverlayPanels, IDisposable
{
    // The frame is a passive, click-through rim; the label is NOT click-through.
    private readonly Window framePanel;
    private readonly Window labelPanel;
    private readonly ControlLabelView labelView = new();

    // The trail has a window of its own, separate from the frame.
    private readonly Window trailPanel;
    private readonly PointerTrailView trailView = new();
    /// <summary>
    /// This counts ShowTrail calls. Only the timer started by the latest call may clear the trail.
    /// </summary>
    private int trailSerial;

    public WindowsOverlayPanels(ControlOverlayModel model)
    {
        framePanel = MakePanel(new ControlFrameView { DataContext = model }, "Нейроключ — рамка управления");
        trailPanel = MakePanel(trailView, "Нейроключ — след указателя");

        // The label window sizes itself to its content.
        labelView.DataContext = model;
        labelPanel = MakePanel(labelView, "Нейроключ — управление окном");
        // With content sizing, Place never sets Width or Height for the label.
        labelPanel.SizeToContent = SizeToContent.WidthAndHeight;
    }

    private static Window MakePanel(Control content, string title)
    {
        return new Window
        {
            Title = title,
            Content = content,
            WindowDecorations = WindowDecorations.None,
            CanResize = false,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            Focusable = false,
            Background = Brushes.Transparent,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
        };
    }

    /// <summary>
    /// The theme is set on all three windows at once, so they cannot differ.
    /// </summary>
    public void Apply(ThemeVariant theme)
    {
        framePanel.RequestedThemeVariant = theme;
        labelPanel.RequestedThemeVariant = theme;
        trailPanel.RequestedThemeVariant = theme;
    }

    // Device pixels the label panel would occupy: its natural DIP size times its OWN
    // monitor's render scaling.
    public ScreenSize LabelSize
    {
        get
        {
            // This measures with unlimited space so DesiredSize reflects the current content, even
            // while the panel is hidden. For example, 120.3×28 DIP at 1.25 gives 151×35 device
            // pixels.
            labelView.Measure(Size.Infinity);
            var scale = Scale(labelPanel);
            return new ScreenSize(
                Math.Ceiling(labelView.DesiredSize.Width * scale),
                Math.Ceiling(labelView.DesiredSize.Height * scale));
        }
    }

    // The windows input passes through: frame and trail; the label is not among them.
    public IReadOnlyList<uint> PassthroughWindowIds =>
        new[] { framePanel, trailPanel }
            .Select(panel => panel.TryGetPlatformHandle()?.Handle ?? 0)
            .Where(handle => handle != 0)
            .Select(WindowsScreenSystems.WindowId)
            .ToList();

    public void Show(ScreenRect? frame, ScreenRect label)
    {
        if (frame is { } drawn)
        {
            Place(framePanel, drawn, true);
        }
        else
        {
            // A null frame hides only the frame window. The label still shows.
            framePanel.Hide();
        }

        // The label is always shown and keeps its content size.
        Place(labelPanel, label, false, sizeToContent: true);
    }

    public void Hide()
    {
        // The windows are only hidden here, and the next Show reuses them. Dispose closes them for
        // good.
        framePanel.Hide();
        labelPanel.Hide();
        trailPanel.Hide();
    }

    public void ShowTrail(TrailPlacement placement)
    {
        // Same desktop→device→client conversion as the overlay panels, on the trail's
        // own bounding box.
        Place(trailPanel, placement.Frame, true);
        // This is read after Place, so it is the factor of the monitor the panel now sits on.
        trailView.PixelsPerPoint = Scale(trailPanel);
        trailView.Placement = placement;

        // The serial makes rapid facts safe: an older expiry must not blank a newer trail.
        var serial = ++trailSerial;
        DispatcherTimer.RunOnce(() =>
        {
            // A newer ShowTrail has raised the serial, so this expiry belongs to a trail already
            // replaced.
            if (trailSerial != serial)
            {
                return;
            }

            trailView.Placement = null;
            trailPanel.Hide();
        }, ControlOverlayLayout.TrailLifetime);
    }

    private static void Place(Window panel, ScreenRect pixels, bool clickThrough, bool sizeToContent = false)
    {
        // Move BEFORE the first Show: Window.Show() centres the window on its primary
        // screen, so an off-primary frame/label would flash in the primary display's
        // centre.
        panel.Position = new PixelPoint((int)pixels.MinX, (int)pixels.MinY);
        // MakeOverlay runs only on the first show, once a native handle exists. Later calls only
        // move and resize.
        if (!panel.IsVisible)
        {
            panel.Show();
            if (panel.TryGetPlatformHandle()?.Handle is { } handle and not 0)
            {
                WindowsScreenSystems.MakeOverlay(handle, clickThrough);
            }

            // The position is set again after Show, so the centring Show applies does not stick.
            panel.Position = new PixelPoint((int)pixels.MinX, (int)pixels.MinY);
        }

        // A content-sized panel (the label) keeps the size its content gives it.
        if (sizeToContent)
        {
            return;
        }

        var scale = Scale(panel);
        // Window size is in DIPs, so desktop pixels are divided by the monitor factor. For
        // example, 600 px at 1.5 gives 400. Position uses truncated pixels, so 100.7 becomes 100.
        panel.Width = pixels.Width / scale;
        panel.Height = pixels.Height / scale;
    }

    // The window's own monitor factor.
    private static double Scale(Window panel) =>
        panel.RenderScaling > 0 ? panel.RenderScaling : 1;

    public void Dispose()
    {
        framePanel.Close();
        labelPanel.Close();
        trailPanel.Close();
    }
}
