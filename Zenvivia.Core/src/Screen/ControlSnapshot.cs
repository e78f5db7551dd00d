/*
 * Immutable records for screen control: the targeted window with its frame and application, and
 * the control phase, activity text and intervention tracking.
 */
namespace Zenvivia.Core.Screen;

public sealed record ControlTarget(uint WindowId, ScreenRect Frame, string ApplicationName);

/// <summary>
/// Состояние управления: фаза, цель и вмешательства человека.
/// </summary>
public sealed record ControlSnapshot
{
    public ControlPhase Phase { get; init; }

    public ControlTarget? Target { get; init; }

    public string Activity { get; init; } = "";

    public bool IsWaitingForPerson { get; init; }

    public DateTimeOffset? LastInterventionAt { get; init; }

    public int Interventions { get; init; }

    public InterventionKind? PauseCause { get; init; }

    /// <summary>
    /// True only while controlling or paused with a target set; any other phase, or a null target,
    /// hides it.
    /// </summary>
    public bool IsVisible => (Phase is ControlPhase.Controlling or ControlPhase.Paused) && Target is not null;
}
