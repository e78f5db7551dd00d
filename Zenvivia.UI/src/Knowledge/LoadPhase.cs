/*
 * Describes a resource load as a kind plus an optional message, with shortcuts and flags grouping
 * the kinds.
 */
namespace Zenvivia.UI.Knowledge;

/// <summary>A resource load, independent of any toolkit.</summary>
public readonly record struct LoadPhase(LoadPhaseKind Kind, string? Message = null)
{
    public static LoadPhase Idle => new(LoadPhaseKind.Idle);
    public static LoadPhase Loading => new(LoadPhaseKind.Loading);
    public static LoadPhase Loaded => new(LoadPhaseKind.Loaded);

    /// <summary>
    /// Only this shortcut sets a message; the others leave it null.
    /// </summary>
    public static LoadPhase Failed(string message) => new(LoadPhaseKind.Failed, message);

    public bool IsLoaded => Kind == LoadPhaseKind.Loaded;
    public bool IsFailed => Kind == LoadPhaseKind.Failed;
    /// <summary>
    /// Idle counts as waiting, so a load not yet started reads like one underway.
    /// </summary>
    public bool IsWaiting => Kind is LoadPhaseKind.Idle or LoadPhaseKind.Loading;
}
