namespace Zenvivia.Core.Screen {

    /// <summary>The current belief about a control session, as plain values.</summary>
    public sealed class ControlState {
        private string? currentTurn;
        private DateTimeOffset? graceUntil;
        private DateTimeOffset? ownActionUntil;
        /// <summary>
        /// Capped at 64 entries, and the oldest are dropped first. A dropped turn is then judged
        /// like any other turn after a stop.
        /// </summary>
        private readonly List<string> stoppedTurns = new();

        public ControlSnapshot Snapshot { get; private set; } = new();

        /// <summary>How long after an own action its own closing movement is ignored.</summary>
        public TimeSpan OwnActionTail { get; set; } = TimeSpan.FromSeconds(2);

        public ControlState(TimeSpan? approvalGrace = null, bool newTurnClearsStop = true) {
            ApprovalGrace = approvalGrace ?? TimeSpan.FromSeconds(1.5); NewTurnClearsStop = newTurnClearsStop;
        }

        /// <summary>Input is not believed to mean the person until this long after waiting for the person ends.</summary>
        public TimeSpan ApprovalGrace { get; set; }

        /// <summary>Whether a later turn may act again after a stop; the turn that was stopped never may.</summary>
        public bool NewTurnClearsStop { get; set; }

        /// <summary>
        /// A stopped turn is refused for good, even after other turns. After a stop, a null turn is
        /// refused, and a named turn proceeds only when NewTurnClearsStop is set.
        /// </summary>
        public ControlAdmission Admission(string? turnId) =>
            turnId != null && stoppedTurns.Contains(turnId) ? ControlAdmission.Stopped
            : Snapshot.Phase is not ControlPhase.Stopped ? ControlAdmission.Proceed
            : turnId != null && NewTurnClearsStop ? ControlAdmission.Proceed
            : ControlAdmission.Stopped;

        public ControlAdmission Begin(string? turnId, ControlTarget target, string activity) {
            if (Admission(turnId) is not ControlAdmission.Proceed) return ControlAdmission.Stopped;
            // A paused run stays paused, so a new Begin cannot override a pause the person caused.
            // Only Idle or Stopped move to Controlling.
            var phase = Snapshot.Phase is ControlPhase.Idle or ControlPhase.Stopped ? ControlPhase.Controlling : Snapshot.Phase;
            currentTurn = turnId;
            Snapshot = Snapshot with { Phase = phase, Target = target, Activity = activity };
            return ControlAdmission.Proceed;
        }

        public void SetActivity(string activity) { if (Snapshot.Phase is not (ControlPhase.Controlling or ControlPhase.Paused)) return; Snapshot = Snapshot with { Activity = activity }; }

        public void SetTargetFrame(ScreenRect frame) { var t = Snapshot.Target; if (t != null) Snapshot = Snapshot with { Target = t with { Frame = frame } }; }

        public void SetWaitingForPerson(bool waiting, DateTimeOffset now) {
            if (Snapshot.IsWaitingForPerson == waiting) return;
            Snapshot = Snapshot with { IsWaitingForPerson = waiting };
            // Grace starts only when waiting ends. If waiting ends at t with a 1.5 s grace, input
            // before t + 1.5 s pauses nothing.
            if (!waiting) graceUntil = now + ApprovalGrace;
        }

        /// <summary>
        /// MaxValue keeps the window open until EndOwnAction, which then shortens it to
        /// OwnActionTail. Only desktop-switch interventions are suppressed by it.
        /// </summary>
        public void BeginOwnAction() => ownActionUntil = DateTimeOffset.MaxValue;
        public void EndOwnAction(DateTimeOffset now) => ownActionUntil = now + OwnActionTail;

        /// <summary>The person acted. True only when this pauses control. While the person is waited for, within the
        /// grace after waiting ends, or for a desktop switch during an own action's tail, nothing is paused; while
        /// already paused the intervention is only counted.</summary>
        public bool Intervene(DateTimeOffset now, InterventionKind kind = InterventionKind.Action) {
            // While paused, input is counted but returns false, so callers never see a second
            // pause.
            if (Snapshot.Phase is ControlPhase.Paused) { Snapshot = Snapshot with { LastInterventionAt = now, Interventions = Snapshot.Interventions + 1 }; return false; }
            if (Snapshot.Phase is not ControlPhase.Controlling) return false;
            if (Snapshot.IsWaitingForPerson) return false;
            if (graceUntil is { } g && now < g) return false;
            // Plain actions still pause during an own action; only a desktop switch it may have
            // caused is ignored.
            if (kind is InterventionKind.DesktopSwitch && ownActionUntil is { } own && now < own) return false;
            Snapshot = Snapshot with { Phase = ControlPhase.Paused, PauseCause = kind, LastInterventionAt = now, Interventions = Snapshot.Interventions + 1 };
            return true;
        }

        public void Resume() { if (Snapshot.Phase is ControlPhase.Paused) Snapshot = Snapshot with { Phase = ControlPhase.Controlling, PauseCause = null }; }

        /// <summary>Stops control and the current turn; a later turn may control again unless told otherwise.</summary>
        public void Stop() { if (currentTurn is not null && !stoppedTurns.Contains(currentTurn)) { stoppedTurns.Add(currentTurn); if (stoppedTurns.Count > 64) stoppedTurns.RemoveRange(0, stoppedTurns.Count - 64); } Clear(ControlPhase.Stopped); }

        /// <summary>Ends a controlling or paused run normally; a stopped run stays stopped.</summary>
        public void End() { if (Snapshot.Phase is not (ControlPhase.Controlling or ControlPhase.Paused)) return; Clear(ControlPhase.Idle); }

        /// <summary>
        /// Interventions and LastInterventionAt survive, so counts carry across runs.
        /// </summary>
        private void Clear(ControlPhase phase) { Snapshot = Snapshot with { Phase = phase, Target = null, Activity = "", IsWaitingForPerson = false, PauseCause = null }; ownActionUntil = null; }
        /// <summary>A new, specifically entitled act may control again; a stopped state is otherwise final.</summary>
        public void Rearm() { if (Snapshot.Phase is not ControlPhase.Stopped) return; Snapshot = Snapshot with { Phase = ControlPhase.Idle }; currentTurn = null; }
    }
}
