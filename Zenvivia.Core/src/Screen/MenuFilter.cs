namespace Zenvivia.Core.Screen;

/// <summary>The compact formatting of a menu bar.</summary>
public static class MenuFilter
{
    /// <summary>The tree to render — the menu bar itself, unfiltered.</summary>
    public static ElementNode Pruned(ElementNode menuBar) => menuBar;
}
