namespace Zenvivia.UI.Agents;

/// <summary>
/// Glyphs of the agents screens that the kit's icon set has no name for, as 24×24 stroke paths.
/// The kit draws a name it knows itself, so those pass through unchanged.
/// </summary>
internal static class AgentsIcons
{
    private const string Circle = "M12 3a9 9 0 1 0 0 18a9 9 0 0 0 0-18z";

    private static readonly Dictionary<string, string> Paths = new(StringComparer.OrdinalIgnoreCase)
    {
        ["play"] = "M8 5v14l11-7z",
        ["hourglass"] = "M7 3h10M7 21h10M8 3c0 5 8 5 8 9s-8 4-8 9M16 3c0 5-8 5-8 9s8 4 8 9",
        ["trash"] = "M4 7h16M9 7V4h6v3M6 7l1 13h10l1-13M10 11v6M14 11v6",
        ["arrow.up"] = "M12 19V5M6 11l6-6 6 6",
        ["arrow.down"] = "M12 5v14M6 13l6 6 6-6",
        ["text.bubble"] = "M4 5h16v11H9l-5 4zM8 9h8M8 12h5",
        ["bubble.left.and.text.bubble.right"] = "M3 4h11v8H7l-4 3zM10 15v2h7l4 3V9h-4M6 7h5M6 9.5h3",
        ["character.bubble"] = "M4 5h16v11H9l-5 4zM9 13l3-7 3 7M10 11h4",
        ["chart.bar"] = "M5 20V11M10 20V5M15 20v-7M20 20V8M3 20h18",
        ["checkmark.shield"] = "M12 3l7 3v6c0 4-3 7.5-7 9c-4-1.5-7-5-7-9V6zM8.5 12l2.5 2.5 4.5-5",
        ["chevron.left.forwardslash.chevron.right"] = "M8 7l-5 5 5 5M16 7l5 5-5 5M14 4l-4 16",
        ["questionmark.circle"] = Circle + "M9.5 9.5a2.5 2.5 0 1 1 3.5 2.3c-.7.3-1 .9-1 1.7M12 17h.01",
        ["headphones"] = "M4 15v-3a8 8 0 0 1 16 0v3M4 15h3v5H4zM17 15h3v5h-3z",
        ["cpu"] = "M7 7h10v10H7zM10 10h4v4h-4zM9 3v4M15 3v4M9 17v4M15 17v4M3 9h4M3 15h4M17 9h4M17 15h4",
        ["book"] = "M4 5c3-1 6-1 8 1c2-2 5-2 8-1v14c-3-1-6-1-8 1c-2-2-5-2-8-1zM12 6v14",
        ["briefcase"] = "M3 8h18v11H3zM9 8V5h6v3M3 13h18",
        ["calendar"] = "M4 6h16v14H4zM4 10h16M8 3v5M16 3v5",
        ["creditcard"] = "M3 6h18v12H3zM3 10h18M7 15h4",
        ["globe"] = Circle + "M3 12h18M12 3c3 3 3 15 0 18M12 3c-3 3-3 15 0 18",
        ["graduationcap"] = "M2 9l10-5 10 5-10 5zM6 11v5c3 2 9 2 12 0v-5M22 9v6",
        ["lightbulb"] = "M9 18h6M10 21h4M12 3a6 6 0 0 0-4 10.5c.7.7 1 1.5 1 2.5h6c0-1 .3-1.8 1-2.5A6 6 0 0 0 12 3z",
        ["camera"] = "M3 8h4l2-3h6l2 3h4v11H3zM12 10a3.5 3.5 0 1 0 0 7a3.5 3.5 0 0 0 0-7z",
        ["bolt"] = "M13 3L5 14h6l-1 7 8-11h-6z",
    };

    /// <summary>The path of a name the kit does not know; any other name comes back unchanged.</summary>
    public static string Symbol(string symbol) => Paths.GetValueOrDefault(symbol, symbol);
}
