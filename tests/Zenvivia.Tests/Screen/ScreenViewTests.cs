/*
 * Avalonia tests of the control overlay and the chat strip, plus pure checks of overlay layout.
 * Panels records what the overlay controller last asked to show, BindingErrors collects binding
 * warnings from Avalonia's logger, and UntilAsync pumps the UI dispatcher between checks. The
 * overlay test plugs a ControlOverlayController into ScreenDesk through its indicator factory.
 * Describing a window then frames it, and the label's buttons drive pause, resume and stop on the
 * runtime's control.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Xunit;
using Zenvivia.Core.Screen;
using Zenvivia.UI.Screen;

namespace Zenvivia.Tests.Screen;

/// <summary>The overlay label and the chat strip, opened headless on live models.</summary>
public sealed class ScreenViewTests
{
    /// <summary>The overlay windows as the controller drives them: what they were last asked to show.</summary>
    private sealed class Panels : IOverlayPanels
    {
        public ScreenRect? Frame { get; private set; }
        public bool IsShown { get; private set; }
        /// <summary>
        /// A fixed label size for the controller to place.
        /// </summary>
        public ScreenSize LabelSize => new(240, 36);
        public IReadOnlyList<uint> PassthroughWindowIds => [];
        /// <summary>
        /// Only the frame is recorded, and the label rectangle is ignored.
        /// </summary>
        public void Show(ScreenRect? frame, ScreenRect label) => (Frame, IsShown) = (frame, true);
        public void Hide() => IsShown = false;
        public void ShowTrail(TrailPlacement placement) { }
    }

    /// <summary>Binding errors Avalonia logs while a view is open.</summary>
    private sealed class BindingErrors : ILogSink
    {
        public List<string> Seen { get; } = [];
        /// <summary>
        /// Only entries from the Binding area at Warning level or above are enabled.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => area == LogArea.Binding && level >= LogEventLevel.Warning;
        public void Log(LogEventLevel level, string area, object? source, string template) => Seen.Add(template);
        public void Log(LogEventLevel level, string area, object? source, string template, params object?[] values) =>
            Seen.Add(template + " " + string.Join(", ", values));
    }

    /// <summary>
    /// Each round runs queued dispatcher jobs and waits 10 ms, for up to 300 rounds. The final
    /// assertion fails the test if the condition still does not hold.
    /// </summary>
    private static async Task UntilAsync(Func<bool> done)
    {
        for (var wait = 0; wait < 300 && !done(); wait++)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.True(done());
    }

    [AvaloniaFact]
    public async Task TheOverlayFramesTheWindowAndItsLabelPausesResumesAndStops()
    {
        var errors = new BindingErrors();
        // Logger.Sink is process-wide, so this replaces whatever sink was set before.
        Logger.Sink = errors;
        var panels = new Panels();
        ControlOverlayModel model = new();
        // The controller is given one 1920×1080 display whose work area ends at 1040, and a
        // tracking interval of zero.
        using var desk = new ScreenDesk(indicator: (control, windows) =>
            new ControlOverlayController(control, windows, model, panels,
                () => [new ScreenArea(new ScreenRect(0, 0, 1920, 1080), new ScreenRect(0, 0, 1920, 1040))],
                trackingInterval: TimeSpan.Zero));
        var label = new ControlLabelView { DataContext = model };
        var window = new Window { Content = label };
        window.Show();

        // The describe call runs while the dispatcher is pumped. The overlay must then be shown,
        // framing the notepad window at (95,75,810,610).
        var describing = desk.DataAsync("screen_describe", new() { ["window"] = desk.Notepad });
        await UntilAsync(() => describing.IsCompleted);
        await UntilAsync(() => panels.IsShown);
        Assert.Equal(new ScreenRect(95, 75, 810, 610), panels.Frame);

        // PersonActs repeats until control pauses. The label then shows the Paused title and a
        // visible resume button.
        for (var wait = 0; wait < 100 && desk.Runtime.Control.Snapshot.Phase != ControlPhase.Paused; wait++)
        {
            desk.Desktop.PersonActs();
            await Task.Delay(10);
        }
        await UntilAsync(() => model.IsPaused);
        Assert.Equal(ControlOverlayModel.Paused, label.FindControl<TextBlock>("TitleText")!.Text);
        var resume = label.FindControl<Button>("ResumeButton")!;
        Assert.True(resume.IsVisible);
        // Resume and Stop change the control's phase right away. Hiding the panels after Stop
        // happens only once the dispatcher has run.
        resume.Command!.Execute(null);
        Assert.Equal(ControlPhase.Controlling, desk.Runtime.Control.Snapshot.Phase);

        label.FindControl<Button>("StopButton")!.Command!.Execute(null);
        Assert.Equal(ControlPhase.Stopped, desk.Runtime.Control.Snapshot.Phase);
        await UntilAsync(() => !panels.IsShown);
        window.Close();
        Assert.Empty(errors.Seen);
    }

    [Fact]
    public void TheOverlayLabelGoesAboveThenBelowThenInsideAndTheTrailIsInItsOwnFrame()
    {
        // One display of 1920×1080 with its work area ending at 1040, and a 200×30 label. A window
        // at y 200 leaves room above it. A window at y 10 does not, so the label goes below at y
        // 623, which is the window's bottom of 610 plus 13.
        ScreenArea[] screen = [new(new ScreenRect(0, 0, 1920, 1080), new ScreenRect(0, 0, 1920, 1040))];
        var label = new ScreenSize(200, 30);
        Assert.Equal(OverlayLabelPosition.Above, ControlOverlayLayout.Placement(new ScreenRect(100, 200, 800, 600), label, screen).LabelPosition);
        var below = ControlOverlayLayout.Placement(new ScreenRect(100, 10, 800, 600), label, screen);
        Assert.Equal((OverlayLabelPosition.Below, 623.0), (below.LabelPosition, below.Label.Y));
        // A window at x 1800 that fills the work area's height has no room above or below, so the
        // label goes inside it.
        var inside = ControlOverlayLayout.Placement(new ScreenRect(1800, 0, 400, 1040), label, screen);
        Assert.Equal((OverlayLabelPosition.Inside, 1712.0), (inside.LabelPosition, inside.Label.X));

        // The drag's points span x 100 to 300 and y 100 to 150. The frame (60,60,280,130) pads
        // that span by 40 on every side. The action point (140,90) and drop point (240,60) are the
        // middle and last points moved into the frame's coordinates.
        var trail = ControlOverlayLayout.Trail(new PointerTrail(PointerKind.Drag, new ScreenPoint(100, 100), new ScreenPoint(200, 150), new ScreenPoint(300, 120)));
        Assert.Equal(new ScreenRect(60, 60, 280, 130), trail.Frame);
        Assert.Equal((new ScreenPoint(140, 90), (ScreenPoint?)new ScreenPoint(240, 60)), (trail.ActionPoint, trail.DropPoint));
        // A click with no start point has no travel.
        Assert.False(ControlOverlayLayout.Trail(new PointerTrail(PointerKind.Click, null, new ScreenPoint(5, 5))).HasTravel);
    }

    [AvaloniaFact]
    public void TheStripShowsTheChoiceAndAsksToToggleIt()
    {
        var errors = new BindingErrors();
        Logger.Sink = errors;
        // With an available choice that is on, the toggle is titled to turn off. Executing it
        // sends false, the opposite state, through ToggleRequested.
        var state = new ScreenStripState { Choice = new ScreenChoice(ScreenChoiceState.Available, IsOn: true) };
        bool? asked = null;
        state.ToggleRequested += on => asked = on;
        var strip = new ScreenStripControl { DataContext = state };
        var window = new Window { Content = strip };
        window.Show();

        Assert.True(strip.FindControl<Button>("AvailableButton")!.IsVisible);
        Assert.False(strip.FindControl<Button>("UnavailableButton")!.IsVisible);
        Assert.Equal(ScreenStripState.TurnOff, state.ToggleTitle);
        state.ToggleCommand.Execute(null);
        Assert.False(asked);

        // An unavailable choice shows the other button and disables the toggle command.
        state.Choice = ScreenChoice.Unavailable("Этот компьютер ещё не на связи с сервером.");
        Assert.True(strip.FindControl<Button>("UnavailableButton")!.IsVisible);
        Assert.False(state.ToggleCommand.CanExecute(null));
        window.Close();
        Assert.Empty(errors.Seen);
    }
}
