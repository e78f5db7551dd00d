namespace Zenvivia.Core.Screen;

/// <summary>Where a control session stands.</summary>
public enum ControlPhase { Idle, Controlling, Paused, Stopped }

/// <summary>What the person did that paused control.</summary>
public enum InterventionKind { Action, DesktopSwitch }

/// <summary>Whether a turn may act on the screen.</summary>
public enum ControlAdmission { Proceed, Stopped }

/// <summary>How a wait while paused ended.</summary>
public enum ControlWaitOutcome { Clear, Stopped, TimedOut }

/// <summary>What input monitoring saw.</summary>
public enum InputObservationKind { Keyboard, Mouse, Scroll, DesktopSwitch }
