/*
 * Decides which native toolsets and integrations an agent may use, and shapes them for the
 * tool-access form. Migrated parses toolset names starting with "mcp:" into integration references
 * and removes them from the toolset list. Resolve builds on Migrated, and when nothing is selected
 * and the call is not exact it falls back to the builtins plus every referenced option with write
 * access. The Set methods return edited copies of a ToolAccess, each clearing Implicit. Rows turns
 * the options and the current selection into one row per connection and integration pair, whose Id
 * is compared against AgentIntegration.Key.
 */
using System.Text.Json;

namespace Zenvivia.Core.Agents;

public static class ToolAccessRules
{
    public static IReadOnlySet<string> WebToolsets { get; } = new HashSet<string> { "web", "web_research" };

    /// <summary>
    /// Both knowledge toolset names share one label, which takes precedence over the toolset's own
    /// title in Label.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Labels { get; } = new Dictionary<string, string>
    {
        ["knowledge"] = "Базы знаний",
        ["rag_v2"] = "Базы знаний",
    };

    public static bool IsMcp(string name) => name.StartsWith("mcp:", StringComparison.Ordinal);

    public static bool IsIntegrationToolset(string name) => name == "integrations" || IsMcp(name);

    public static string Label(Toolset toolset) =>
        Labels.TryGetValue(toolset.Name, out var value) ? value : toolset.Title.Length == 0 ? toolset.Name : toolset.Title;

    public static (IntegrationConnection Connection, string IntegrationId)? ParseMcp(string name)
    {
        if (!IsMcp(name))
        {
            return null;
        }
        // After the four-character "mcp:" prefix, a name with no further colon is a corporate
        // connection, so "mcp:abc" gives (Corporate, "abc"). With a colon, only the text after the
        // first colon is kept as the id of a user connection, so "mcp:x:abc" gives (User, "abc").
        // An empty id in either form gives null.
        var value = name[4..];
        var colon = value.IndexOf(':', StringComparison.Ordinal);
        if (colon < 0)
        {
            return value.Length == 0 ? null : (IntegrationConnection.Corporate, value);
        }
        var integrationId = value[(colon + 1)..];
        return integrationId.Length == 0 ? null : (IntegrationConnection.User, integrationId);
    }

    /// <summary>
    /// An option's explicit id and connection win; the option's name is parsed only when either of
    /// them is missing.
    /// </summary>
    public static (IntegrationConnection Connection, string IntegrationId)? Reference(IntegrationOption option) =>
        option.IntegrationId is { } identifier && option.Connection is { } connection
            ? (connection, identifier)
            : ParseMcp(option.Name);

    private static IReadOnlyList<AgentIntegration> Unique(IEnumerable<AgentIntegration> items)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // HashSet.Add returns false for a key already seen, so the first entry for each key
        // survives with its access level and the input order is kept.
        return [.. items.Where(item => seen.Add(item.Key))];
    }

    public static ToolAccess Migrated(
        IReadOnlyList<string> toolsets,
        IReadOnlyList<AgentIntegration> integrations,
        bool allowWrite,
        IReadOnlyList<IntegrationOption> options)
    {
        var migrated = new List<AgentIntegration>();
        // Every mcp toolset gets the same access level from allowWrite. A name that matches an
        // option uses that option's reference first and falls back to parsing the name.
        foreach (var name in toolsets.Where(IsMcp))
        {
            var option = options.FirstOrDefault(item => item.Name == name);
            var parsed = (option == null ? null : Reference(option)) ?? ParseMcp(name);
            if (parsed != null)
            {
                migrated.Add(new(parsed.Value.IntegrationId, allowWrite ? IntegrationAccess.Write : IntegrationAccess.Read, parsed.Value.Connection));
            }
        }
        IReadOnlyList<string> native = [.. toolsets.Where(name => !IsMcp(name))];
        // Integrations already on the agent come before migrated ones, so on a duplicate key the
        // existing entry and its access level win.
        return new(native, Unique([.. integrations, .. migrated]), Implicit: false);
    }

    public static bool Same(IReadOnlyList<AgentIntegration> left, IReadOnlyList<AgentIntegration> right)
    {
        var access = new Dictionary<string, IntegrationAccess>(StringComparer.Ordinal);
        foreach (var item in right)
        {
            // Duplicate keys in right collapse to their first entry, and order plays no part in
            // the comparison.
            access.TryAdd(item.Key, item.Access);
        }
        return left.Count == access.Count && left.All(item => access.TryGetValue(item.Key, out var other) && other == item.Access);
    }

    public static ToolAccess Resolve(
        AgentFormValues values,
        IReadOnlyList<string> builtins,
        IReadOnlyList<IntegrationOption> options,
        bool exact)
    {
        var migrated = Migrated(values.Toolsets, values.Integrations, values.AllowWriteTools, options);
        // When exact is set, or anything at all was chosen, the migrated selection stands as it
        // is; otherwise the default below is returned with Implicit set to true.
        if (exact || migrated.Toolsets.Count > 0 || migrated.Integrations.Count > 0)
        {
            return migrated;
        }
        var enabled = options
            .Select(Reference)
            .Where(reference => reference != null)
            .Select(reference => new AgentIntegration(reference!.Value.IntegrationId, IntegrationAccess.Write, reference.Value.Connection));
        return new(builtins, Unique(enabled), true);
    }

    /// <summary>
    /// A non-exact apply refuses a selection with no toolsets and no integrations.
    /// </summary>
    public static bool CanApply(ToolAccess next, bool exact) =>
        exact || next.Toolsets.Count + next.Integrations.Count > 0;

    /// <summary>
    /// Enabling appends only names not already present, so existing order is kept; disabling
    /// removes every listed name.
    /// </summary>
    public static ToolAccess SetToolsets(ToolAccess access, IReadOnlyList<string> names, bool enabled) => access with
    {
        Toolsets = enabled
            ? [.. access.Toolsets, .. names.Where(name => !access.Toolsets.Contains(name)).Distinct()]
            : access.Toolsets.Where(name => !names.Contains(name)).ToList(),
        Implicit = false,
    };

    public static ToolAccess SetIntegration(ToolAccess access, IntegrationRow row, bool enabled)
    {
        var next = access with { Implicit = false };
        if (!enabled)
        {
            return next with { Integrations = [.. next.Integrations.Where(item => item.Key != row.Id)] };
        }
        // Enabling an integration that is already present keeps its current access level; a new
        // one starts at read access.
        if (next.Integrations.Any(item => item.Key == row.Id))
        {
            return next;
        }
        return next with { Integrations = [.. next.Integrations, new AgentIntegration(row.IntegrationId, IntegrationAccess.Read, row.Connection)] };
    }

    public static ToolAccess SetAccess(ToolAccess access, IntegrationRow row, IntegrationAccess level)
    {
        var next = access with { Implicit = false };
        return next with
        {
            Integrations =
            [
                .. access.Integrations.Select(item => item.Key == row.Id ? item with { Access = level } : item),
            ],
        };
    }

    public static IReadOnlyList<IntegrationRow> Rows(IReadOnlyList<IntegrationOption> options, IReadOnlyList<AgentIntegration> selected)
    {
        var rows = new List<IntegrationRow>();
        foreach (var option in options)
        {
            if (Reference(option) is not { } reference)
            {
                continue;
            }
            var title = option.Title.Length == 0 ? option.Name : option.Title;
            var id = AgentsRaw.Raw(reference.Connection) + ':' + reference.IntegrationId;
            var existing = rows.FindIndex(row => row.Id == id);
            if (existing >= 0)
            {
                // Options that resolve to the same pair merge into one row whose title joins their
                // titles with a comma.
                rows[existing] = rows[existing] with { Title = rows[existing].Title + ", " + title };
            }
            else
            {
                rows.Add(new(reference.Connection, reference.IntegrationId, title, option.Description, true));
            }
        }
        // Selected integrations with no matching option still get a row, titled by their
        // integration id, with an empty description and the last flag set to false.
        foreach (var item in selected.Where(item => rows.All(row => row.Id != item.Key)))
        {
            rows.Add(new(item.Connection, item.IntegrationId, item.IntegrationId, "", false));
        }
        return rows;
    }
}
