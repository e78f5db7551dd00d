/*
 * Lists the two canvas tools with their Russian titles and icons; any value other than Pan falls
 * through to the selection title and symbol, which is given as inline path data rather than a
 * symbol name.
 */
using System.Collections.Generic;

namespace Zenvivia.UI.Customization;

internal static class CanvasTools
{
    public static IReadOnlyList<CanvasTool> All { get; } = [CanvasTool.Pan, CanvasTool.Select];

    public static string Title(this CanvasTool tool) => tool switch
    {
        CanvasTool.Pan => "Перемещение камеры",
        _ => "Выделение",
    };

    public static string Symbol(this CanvasTool tool) => tool switch
    {
        CanvasTool.Pan => "hand.raised",
        _ => "M5 4a1 1 0 0 0-1 1 M9 4h2 M13 4h2 M19 4a1 1 0 0 1 1 1 M20 9v2 M20 13v2 M20 19a1 1 0 0 1-1 1 M15 20h-2 M11 20H9 M5 20a1 1 0 0 1-1-1 M4 15v-2 M4 11V9",
    };
}
