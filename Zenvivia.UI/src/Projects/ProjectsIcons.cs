/*
 * Maps symbol names to vector path strings, and the name lookup ignores case. Map returns the
 * symbol itself when the table has no entry for it. The circle icons share one outline path, with
 * the inner glyph appended into a single path string.
 */
using System;
using System.Collections.Generic;

namespace Zenvivia.UI.Projects;

internal static class ProjectsIcons
{
    // Общие геометрии, чтобы один и тот же пиктограф, если он используется в разных семействах
    // значков, не рисовался по-разному.
    private const string Circle = "M12 3a9 9 0 1 0 0 18a9 9 0 0 0 0-18z";

    public const string ArrowRight = "M5 12h14M13 6l6 6-6 6";
    public const string ArrowRightCircle = Circle + "M8 12h8M13 9l3 3-3 3";
    public const string CheckCircle = Circle + "M8.5 12.5l2.5 2.5 4.5-5";
    public const string EllipsisCircle = Circle + "M8 12h.01M12 12h.01M16 12h.01";
    public const string StopCircle = Circle + "M9.5 9.5h5v5h-5z";
    public const string PinOff = "M4 4l16 16M12 17v4M9 4h6M14.5 4v4.3l.5 1M9.5 9.5v1.7L7 13.6V17h10";

    private static readonly Dictionary<string, string> Paths = new(StringComparer.OrdinalIgnoreCase)
    {
        ["arrow.right"] = ArrowRight,
        ["arrow.right.circle"] = ArrowRightCircle,
        ["checkmark.circle"] = CheckCircle,
        ["ellipsis.circle"] = EllipsisCircle,
        ["stop.circle"] = StopCircle,
        ["pin.slash"] = PinOff
    };

    /// <summary>
    /// Example: "Arrow.Right" returns ArrowRight, while "chevron.right" is not in the table and
    /// comes back unchanged.
    /// </summary>
    public static string Map(string symbol) => Paths.GetValueOrDefault(symbol, symbol);

    /// <summary>
    /// Exposes only the keys of the table, not the constants that are absent from it.
    /// </summary>
    public static IReadOnlyCollection<string> Names => Paths.Keys;
}
