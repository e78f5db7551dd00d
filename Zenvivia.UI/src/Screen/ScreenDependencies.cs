/*
 * Bundles the screen's inputs: an optional factory that builds ScreenParts from a policy loader
 * and a journal, plus the application catalog.
 */
using Zenvivia.Core.Screen;

namespace Zenvivia.UI.Screen;

public sealed record ScreenDependencies(
    Func<Func<Task<ScreenPolicy>>, IScreenJournaling, ScreenParts>? MakeParts,
    ScreenApplicationCatalog Applications)
{
    public const string WindowsOnly = "Управление программами работает только в Нейроключе для Windows.";

    /// <summary>
    /// Has no parts factory and an empty catalog.
    /// </summary>
    public static readonly ScreenDependencies Unavailable = new(null, ScreenApplicationCatalog.Empty);
}
