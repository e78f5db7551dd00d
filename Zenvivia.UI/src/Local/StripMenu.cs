using System.Collections.Generic;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Local;

/// <summary>
/// Общая сборка меню (design.md 5.13): MenuFlyout с иконкой 14 слева.
/// Активный пункт помечен Check 13, который и замещает иконку.
/// </summary>
internal static class StripMenu
{
    /// <summary>
    /// Показать меню у якоря в заданном размещении. Запись без Choose
    /// становится разделителем.
    /// </summary>
    public static MenuFlyout Show(
        Control anchor,
        IReadOnlyList<StripMenuEntry> entries,
        PlacementMode placement)
    {
        var menu = new MenuFlyout
        {
            Placement = placement,
        };
        foreach (var entry in entries)
        {
            // A null Choose makes a separator, and that entry's Title and IconData are ignored.
            if (entry.Choose is null)
            {
                menu.Items.Add(new Separator());
                continue;
            }
            var item = new MenuItem { Header = entry.Title };
            AutomationProperties.SetName(item, entry.Title);
            // The check mark replaces the entry's own icon. An unchecked entry with no IconData
            // gets no icon.
            item.Icon = entry.IsChecked
                ? new Icon
                {
                    Kind = IconKind.Check,
                    Size = 13,
                    StrokeWidth = 1.8,
                }
                : entry.IconData is null
                    ? null
                    : new Icon { Data = entry.IconData, Size = 14 };
            if (item.Icon is Icon styled)
            {
                // Icon colour follows Nk.Text as resolved from the anchor, so it tracks resource
                // changes that reach the anchor.
                styled.Bind(
                    Icon.ForegroundProperty,
                    anchor.GetResourceObservable("Nk.Text"));
            }
            var choose = entry.Choose;
            item.Click += (_, _) => choose();
            menu.Items.Add(item);
        }
        // The menu opens before returning, and the caller gets it back, for example to read
        // Titles.
        menu.ShowAt(anchor);
        return menu;
    }

    /// <summary>
    /// Заголовки пунктов меню в порядке Items; для разделителей и пунктов
    /// без строкового заголовка — «—».
    /// </summary>
    public static IReadOnlyList<string> Titles(MenuFlyout menu)
    {
        var titles = new List<string>();
        // Every item yields exactly one string, so the result lines up index-for-index with Items.
        titles.AddRange(from object item in menu.Items
                        select (item is MenuItem mi
                            ? mi.Header as string
                            : null) ?? "—");
        return titles.AsReadOnly();
    }
}
