using System.Globalization;
using System.Linq;

namespace Zenvivia.Core.Projects;

/// <summary>Pure rules of choosing resources attached to a coding task.</summary>
public static class ResourceSelection
{
    /// <summary>List items: active resources plus links unavailable now, marked inactive.</summary>
    public static IReadOnlyList<ResourceChoice> Items(IReadOnlyList<ResourceChoice> catalog, IReadOnlyList<string> selected)
    {
        // Selected ids missing from the catalog follow it as inactive entries that use the id as
        // their name, so a stored choice stays visible and can be unchecked.
        var stored = selected
            .Where(id => catalog.All(item => item.Id != id))
            .Select(id => new ResourceChoice(id, id, "Сейчас недоступно: отключено или удалено.", false));
        var items = new List<ResourceChoice>();
        items.AddRange(catalog);
        items.AddRange(stored);
        return items;
    }

    /// <summary>Checkbox value: an empty selection means "everything active".</summary>
    public static bool IsEnabled(string id, IReadOnlyList<string> selected, IReadOnlyList<ResourceChoice> catalog) =>
        selected.Count == 0 ? catalog.Any(item => item.Id == id) : selected.Contains(id);

    /// <summary>
    /// Selection after a checkbox change. Unchecking an unavailable resource keeps the
    /// rest of the selection; a selection left empty returns to "everything active" mode (null).
    /// </summary>
    public static IReadOnlyList<string>? Toggle(string id, bool enabled, IReadOnlyList<string> selected, IReadOnlyList<ResourceChoice> catalog)
    {
        // An id outside the catalog is only ever removed. Unchecking it keeps the others; an empty
        // remainder, or checking it, returns null, the "everything active" mode.
        if (catalog.All(item => item.Id != id))
        {
            var updated = new List<string>();
            updated.AddRange(selected.Where(item => item != id));
            IReadOnlyList<string> updatedList = updated;
            return !enabled && updatedList.Count != 0 ? updatedList : null;
        }
        // An empty selection already enables every active resource, so checking one returns the
        // selection unchanged.
        if (selected.Count == 0 && enabled)
        {
            return selected;
        }
        IReadOnlyList<string> @base;
        if (selected.Count != 0)
        {
            @base = selected;
        }
        else
        {
            // Unchecking in "everything active" mode expands to an explicit list: catalog A, B, C
            // minus B gives [A, C].
            var all = new List<string>();
            all.AddRange(catalog.Select(item => item.Id));
            @base = all;
        }
        IReadOnlyList<string> values;
        if (enabled)
        {
            // Checking never adds a duplicate. Checking every resource back keeps an explicit list
            // rather than returning to empty.
            values = @base.Contains(id) ? @base : @base.Append(id).ToArray();
        }
        else
        {
            var items = new List<string>();
            items.AddRange(@base.Where(item => item != id));
            values = items;
        }
        // Unchecking the only selected resource returns null, which re-enables every active
        // resource.
        return values.Count == 0 ? null : values;
    }

    /// <summary>Header text of the resources group in the task composer.</summary>
    public static string Label(IReadOnlyList<string> selected, IReadOnlyList<ResourceChoice>? catalog) =>
        catalog == null
            ? selected.Count == 0 ? "все" : string.Create(CultureInfo.InvariantCulture, $"выбрано {selected.Count}")
            : selected.Count == 0
                ? string.Create(CultureInfo.InvariantCulture, $"все ({catalog.Count})")
                : string.Create(CultureInfo.InvariantCulture, $"{selected.Count(id => catalog.Any(item => item.Id == id))} из {catalog.Count}");

    /// <summary>Whether two selections name the same resources in any order.</summary>
    public static bool SameSet(IReadOnlyList<string> left, IReadOnlyList<string> right) => left.ToHashSet(StringComparer.Ordinal).SetEquals(right);
}
