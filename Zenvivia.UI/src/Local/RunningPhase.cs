namespace Zenvivia.UI.Local;

/// <summary>Где сейчас идущее действие.</summary>
public enum RunningPhase { Checking, WaitingForApproval, Running, Paused }
