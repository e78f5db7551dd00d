/*
 * Extension methods give each ExecutionPlace value a display title and a vector path string, and
 * All exposes every enum value for building choice lists.
 */
namespace Zenvivia.UI.Local;

public static class ExecutionPlaces
{
    /// <summary>
    /// Filled once from Enum.GetValues, so the order follows the enum's underlying values.
    /// </summary>
    public static IReadOnlyList<ExecutionPlace> All { get; } = Enum.GetValues<ExecutionPlace>();

/// <summary>
/// Any value other than Conversation or Cloud, including an undefined cast, falls to the default
/// title.
/// </summary>
public static string Title(this ExecutionPlace place) => place switch {
    ExecutionPlace.Conversation => "Только разговор",
    ExecutionPlace.Cloud => "Облачная среда",
    _ => "Этот компьютер"
};

public static string IconData(this ExecutionPlace place) => place switch {
    ExecutionPlace.Conversation => "M14 9a2 2 0 0 1-2 2H6l-4 4V4a2 2 0 0 1 2-2h8a2 2 0 0 1 2 2z M18 9h2a2 2 0 0 1 2 2v11l-4-4h-6a2 2 0 0 1-2-2v-1",
    ExecutionPlace.Cloud => "M17.5 19H9a7 7 0 1 1 6.71-9h1.79a4.5 4.5 0 1 1 0 9z",
    _ => "M20 16V7a2 2 0 0 0-2-2H6a2 2 0 0 0-2 2v9m16 0H4m16 0l1.28 2.55a1 1 0 0 1-.9 1.45H3.62a1 1 0 0 1-.9-1.45L4 16"
};
}
