/*
 * Turns knowledge menu descriptions into Avalonia controls and shows them as a flyout menu.
 * Separator entries become Separator controls, destructive entries get the "destructive" style
 * class, and clicking an entry runs its action.
 */
using Avalonia.Controls;

namespace Zenvivia.UI.Knowledge;

internal static class KnowledgeMenus
{
    public static IReadOnlyList<Control> Items(IReadOnlyList<KnowledgeMenuItem> items)
    {
        var result = new List<Control>();
        result.AddRange(items.Select(item =>
        {
            if (item.IsSeparator)
            {
                return (Control)new Separator();
            }

            var menu = new MenuItem { Header = item.Title };
            if (item.IsDestructive)
            {
                menu.Classes.Add("destructive");
            }
            // Run may be null, in which case clicking does nothing.
            menu.Click += (_, _) => item.Run?.Invoke();
            return menu;
        }));
        return result;
    }

    public static void Show(
        Control anchor,
        IReadOnlyList<KnowledgeMenuItem> items,
        bool atPointer)
    {
        // An empty list opens no flyout at all.
        if (items.Count == 0)
        {
            return;
        }

        var flyout = new MenuFlyout();
        foreach (Control item in Items(items))
        {
            flyout.Items.Add(item);
        }
        flyout.ShowAt(anchor, atPointer);
    }
}
