namespace Zenvivia.Core.Screen {
    /// <summary>A raw observation from outside the mechanism, with synthetic input already marked.</summary>
    public sealed record InputObservation(InputObservationKind Kind, bool IsSynthetic = false) { public DateTimeOffset At { get; init; } = DateTimeOffset.Now; }

    /// <summary>Decides whether an observation is the person rather than the mechanism under way.</summary>
    public sealed class InterventionDetector {
        /// <summary>
        /// Synthetic input never counts as the person. Every kind other than DesktopSwitch is
        /// treated as an Action.
        /// </summary>
        public InterventionKind? Intervention(InputObservation observation) => observation.IsSynthetic ? null : observation.Kind is InputObservationKind.DesktopSwitch ? InterventionKind.DesktopSwitch : InterventionKind.Action;
    }
}
