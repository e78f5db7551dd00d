/*
 * Builds tooltip and screen-reader text for a canvas node from its title, kind label, description
 * and outgoing links.
 */
using Zenvivia.Core.Customization;

namespace Zenvivia.UI.Customization;

internal static class CanvasDescriptions
{
    public static string Tooltip(CanvasNode node)
    {
        var text = node.Description.Trim();
        if (text.Length == 0) return node.DisplayTitle;
        // A 450-character description keeps its first 300 characters, trimmed, plus an ellipsis.
        var shown = text.Length > 300 ? text[..300].Trim() + "…" : text;
        return node.DisplayTitle + "\n" + shown;
    }

    /// <summary>
    /// Empty parts are filtered out so no stray separators appear.
    /// </summary>
    public static string AccessibilityLabel(CanvasNode node, bool isInvalid) =>
        string.Join(", ", ((string[])[node.DisplayTitle, node.KindLabel,
            isInvalid ? "Нужна настройка" : ""])
            .Where(part => part.Length > 0));

    public static string AccessibilityValue(CanvasNode node, CanvasGraph graph)
    {
        var spec = graph.Outgoing(node.Id);
        return string.Join(". ", ((string[])[node.Description.Trim(),
            spec.Count == 0 ? "" : "Далее: " + string.Join("; ", spec)])
            .Where(part => part.Length > 0));
    }
}
