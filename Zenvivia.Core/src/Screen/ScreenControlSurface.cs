/*
 * Keeps the on-screen indicator and input monitoring in step with ScreenControl and turns the
 * person's input into pauses. Start registers the Stop hotkey and subscribes to control, and each
 * snapshot change schedules one background pump. The pump merges bursts of changes and applies
 * only the latest snapshot, one apply at a time. Monitoring runs while control is Controlling or
 * Paused. An ordinary action pauses at once, while a desktop switch first checks whether the
 * target window is still present. Stop reverses all of this.
 */
namespace Zenvivia.Core.Screen {

    /// <summary>The outward part of control: mirrors what the indicator and input monitoring are allowed to do.</summary>
    public sealed class ScreenControlSurface {
        private readonly ScreenControl control;
        private readonly IControlIndicating indicator;
        private readonly IUserInputMonitoring monitor;
        private readonly IStopKeyRegistering stopKey;
        private readonly IWindowSystem? windows;
        private readonly InterventionDetector detector;
        private readonly TimeSpan desktopSettle;
        private IDisposable? observation;

        /// <summary>
        /// isMonitoring tracks the monitor's state, and isApplying marks a running pump. hasPending
        /// records a change the pump has not yet applied.
        /// </summary>
        private bool isMonitoring, isApplying, hasPending;
        private readonly Lock gate = new();

        public ScreenControlSurface(ScreenControl control, IControlIndicating indicator, IUserInputMonitoring monitor, IStopKeyRegistering stopKey, IWindowSystem? windows = null, InterventionDetector? detector = null, TimeSpan? desktopSettle = null) {
            this.control = control; this.indicator = indicator; this.monitor = monitor; this.stopKey = stopKey; this.windows = windows; this.detector = detector ?? new InterventionDetector(); this.desktopSettle = desktopSettle ?? TimeSpan.FromSeconds(0.3);
        }

        /// <summary>Presents the indicator and monitors input on each change of control; false only if the
        /// Stop hotkey could not be registered, so the host can refuse to act unstoppably.</summary>
        public bool Start() {
            lock (gate) if (observation != null) return true;
            // A missing hotkey service counts as registered. The hotkey calls control.Stop
            // directly, without going through the pump.
            var registered = stopKey?.Register(control.Stop) ?? true;
            var value = control.Subscribe(_ => Schedule());
            lock (gate) observation = value;
            return registered;
        }

        public void Stop() {
            IDisposable? value;
            lock (gate) { value = observation; observation = null; }
            value?.Dispose(); stopKey?.Unregister(); SetMonitoring(false);
        }

        /// <summary>
        /// Only the first change in a burst starts a pump. Later ones just set hasPending for the
        /// running pump to pick up.
        /// </summary>
        private void Schedule() { lock (gate) { hasPending = true; if (isApplying) return; isApplying = true; } _ = Task.Run(PumpAsync); }

        private async Task PumpAsync() {
            while (true) {
                // hasPending is cleared before applying, so a change that arrives mid-apply causes
                // one more pass. Clearing observation in Stop ends the loop.
                lock (gate) { if (!hasPending || observation == null) { isApplying = false; break; } hasPending = false; }
                // Failures in the indicator or monitor are swallowed, so one bad apply does not
                // end the loop for later changes.
                try { await ApplyAsync().ConfigureAwait(false); } catch (Exception error) when (error is not OutOfMemoryException) { }
            }
        }

        /// <summary>
        /// Monitoring stays on while paused, so further input is still counted as interventions.
        /// </summary>
        internal async Task ApplyAsync() { var snapshot = control.Snapshot; SetMonitoring(snapshot.Phase is ControlPhase.Controlling or ControlPhase.Paused); await indicator.PresentAsync(snapshot).ConfigureAwait(false); }

        private void SetMonitoring(bool wanted) {
            // Only a real transition starts or stops the monitor.
            lock (gate) { if (wanted == isMonitoring) return; isMonitoring = wanted; }
            if (!wanted) { monitor.Stop(); return; }
            monitor.Start(observation => {
                var intervention = detector.Intervention(observation);
                switch (intervention) {
                    case InterventionKind.Action: control.UserIntervened(InterventionKind.Action); break;
                    // The desktop-switch check waits and queries windows, so it runs on its own
                    // task, not inside the monitor's callback.
                    case InterventionKind.DesktopSwitch: _ = Task.Run(DesktopSwitchedAsync); break;
                }
            });
        }

        /// <summary>The desktop switched: after a short settle, pause unless control has ended or the target window is still among the current windows.</summary>
        internal async Task DesktopSwitchedAsync() {
            var at = control.Snapshot.Target; if (at == null) return;
            if (windows != null) {
                // After the settle delay the target is read again, because control may have ended
                // meanwhile.
                if (desktopSettle > TimeSpan.Zero) await Task.Delay(desktopSettle).ConfigureAwait(false);
                var target = control.Snapshot.Target; if (target == null) return;
                var current = await windows.WindowsAsync().ConfigureAwait(false);
                // The target's window id is still among the current windows, so the switch is not
                // treated as the person taking over.
                if (current.Any(window => window.Id == target.WindowId)) return;
            }
            // With no window system there is nothing to check, so the pause is requested at once.
            // ControlState still ignores it during its own action's tail.
            control.UserIntervened(InterventionKind.DesktopSwitch);
        }
    }
}
