/*
 * Serializes every read and change of a ControlState behind one lock and pushes each changed
 * snapshot to subscribers. Public and internal methods read the clock first, then run one
 * ControlState call through Mutate. Mutate compares the snapshot before and after, and notifies
 * observers only when the value differs. The two wait methods are built on Subscribe. Subscribe
 * hands over the current snapshot at once, so a wait never misses a phase that is already in
 * place.
 */
using System.Collections.Concurrent;

namespace Zenvivia.Core.Screen {

    /// <summary>The single-owner router: decides who controls, with values in and out and no platform of its own.</summary>
    public sealed class ScreenControl {
        private readonly ControlState state;
        /// <summary>
        /// Injectable clock. Each timed call reads it before taking the lock, and ControlState only
        /// ever sees the passed-in time.
        /// </summary>
        private readonly Func<DateTimeOffset> now;
        private long nextObserver;
        private readonly Lock gate = new();
        private readonly Dictionary<long, Action<ControlSnapshot>> observers = new();
        public ScreenControl(TimeSpan? approvalGrace = null, bool newTurnClearsStop = true, Func<DateTimeOffset>? now = null) { state = new ControlState(approvalGrace, newTurnClearsStop); this.now = now ?? (() => DateTimeOffset.Now); }

        public ControlSnapshot Snapshot { get { lock (gate) return state.Snapshot; } }
        public IDisposable Subscribe(Action<ControlSnapshot> observer) {
            long id;
            // The observer is called with the current snapshot while still inside the lock, before
            // Subscribe returns.
            lock (gate) { id = nextObserver++; observers[id] = observer; observer(state.Snapshot); }
            return new Subscription(() => { lock (gate) observers.Remove(id); });
        }
        private T Mutate<T>(Func<ControlState, T> change) {
            lock (gate) {
                var before = state.Snapshot; var result = change(state); var after = state.Snapshot;
                // Snapshots are compared by value, so a call that changes nothing, such as Resume
                // while not paused, notifies nobody. The loop runs over a copy of the observers,
                // so one added or removed during notification does not disturb it.
                if (after != before) foreach (var observer in observers.Values.ToArray()) observer(after);
                return result;
            }
        }
        private void Mutate(Action<ControlState> change) => Mutate(t => { change(t); return true; });

        /// <summary>
        /// The time is taken outside the lock. The result is true only when this call moved control
        /// into Paused.
        /// </summary>
        public bool UserIntervened(InterventionKind kind = InterventionKind.Action) { var time = now(); return Mutate(t => t.Intervene(time, kind)); }
        public void Resume() => Mutate(t => t.Resume());
        public void Stop() => Mutate(t => t.Stop());
        public void Rearm() => Mutate(t => t.Rearm());
        /// <summary>Whether this turn may act; a stopped turn may not, and after a stop a later turn only when new turns clear it.</summary>
        internal ControlAdmission Admission(string? turnId) { lock (gate) return state.Admission(turnId); }
        internal ControlAdmission Begin(string? turnId, ControlTarget target, string activity) => Mutate(current => current.Begin(turnId, target, activity));
        internal void SetActivity(string activity) => Mutate(t => t.SetActivity(activity));
        /// <summary>Whether the person is answering a question rather than the target being acted on.</summary>
        internal void SetWaitingForPerson(bool waiting) { var time = now(); Mutate(t => t.SetWaitingForPerson(waiting, time)); }
        internal void BeginOwnAction() => Mutate(t => t.BeginOwnAction());
        internal void EndOwnAction() { var time = now(); Mutate(t => t.EndOwnAction(time)); }
        public void SetTargetFrame(ScreenRect frame) => Mutate(t => t.SetTargetFrame(frame));
        public void End() => Mutate(t => t.End());

        internal async Task<ControlWaitOutcome> WaitWhilePausedAsync(TimeSpan timeout, CancellationToken cancellation = default) {
            var done = new TaskCompletionSource<ControlWaitOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Controlling or Idle completes the wait as Clear, and Stopped completes it as
            // Stopped. A Paused snapshot leaves it pending.
            var subscription = Subscribe(snapshot => { if (snapshot.Phase is ControlPhase.Controlling or ControlPhase.Idle) done.TrySetResult(ControlWaitOutcome.Clear); else if (snapshot.Phase is ControlPhase.Stopped) done.TrySetResult(ControlWaitOutcome.Stopped); });
            try {
                // Subscribe has already delivered the current snapshot. If control was not paused,
                // the result is known without waiting.
                if (done.Task.IsCompleted) return await done.Task.ConfigureAwait(false);
                using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                // A negative timeout is clamped to zero, so the delay ends at once and the call
                // reports TimedOut unless the phase has already cleared.
                var delay = Task.Delay(timeout > TimeSpan.Zero ? timeout : TimeSpan.Zero, timer.Token);
                // Cancelling the token cancels the delay, and WhenAny then returns it without
                // throwing. Cancellation therefore comes back as TimedOut, not as an exception.
                var first = await Task.WhenAny(done.Task, delay).ConfigureAwait(false);
                // Stops the pending delay when the phase change came first.
                await timer.CancelAsync().ConfigureAwait(false);
                return first == done.Task ? await done.Task.ConfigureAwait(false) : ControlWaitOutcome.TimedOut;
            } finally { subscription.Dispose(); }
        }

        internal async Task WaitForStopAsync(CancellationToken cancellation) {
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // If control is already stopped, the immediate callback completes the wait at once.
            using var subscription = Subscribe(snapshot => { if (snapshot.Phase is ControlPhase.Stopped) done.TrySetResult(); });
            // Cancellation ends the wait quietly, the same way a stop does. The caller cannot tell
            // the two apart from the returned task.
            await using var registration = cancellation.Register(() => done.TrySetResult()).ConfigureAwait(false);
            await done.Task.ConfigureAwait(false);
        }

        private sealed class Subscription : IDisposable {
            private Action? dispose;
            public Subscription(Action dispose) { this.dispose = dispose; }
            /// <summary>
            /// The exchange lets the removal run at most once, even if Dispose is called repeatedly
            /// or from several threads.
            /// </summary>
            public void Dispose() => Interlocked.Exchange(ref dispose, null)?.Invoke();
        }
    }
}
