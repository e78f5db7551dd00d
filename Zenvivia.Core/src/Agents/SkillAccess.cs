/*
 * Holds the skill and plugin ids an agent may use and computes changes to that selection.
 * SkillAccessRules links skills to plugins by the plugin name embedded in each skill id, builds
 * the plugin picker list from offered and account plugins, fills empty selections from a catalog,
 * and toggles single skills or whole plugins. When not exact, an empty skill list after a toggle
 * comes back as null instead of an empty selection.
 */
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Agents;

public sealed record SkillAccess
{
    private readonly ValueList<string> skillIds = [];
    private readonly ValueList<string> pluginIds = [];

    public SkillAccess(IEnumerable<string> skillIds, IEnumerable<string> pluginIds)
    {
        SkillIds = [.. skillIds];
        PluginIds = [.. pluginIds];
    }

    public IReadOnlyList<string> SkillIds
    {
        get => skillIds;
        init => skillIds = ValueList.From(value);
    }

    public IReadOnlyList<string> PluginIds
    {
        get => pluginIds;
        init => pluginIds = ValueList.From(value);
    }
}

public static class SkillAccessRules
{
    public static string? PluginName(string skillId)
    {
        var parts = skillId.Split(':');
        // Reads the third colon-separated field, so "skill:x:web:y" gives "web". An id with
        // another first field or fewer than four fields yields null.
        return parts[0] == "skill" && parts.Length >= 4 ? parts[2] : null;
    }

    public static IReadOnlyList<PluginChoice> PluginChoices(
        IReadOnlyList<PluginOption> plugins,
        IReadOnlyList<AccountPlugin> account,
        IReadOnlyList<AgentSkill> skills)
    {
        // Offered names are collected with ordinal comparison so that account plugins already
        // offered are left out of the hidden entries below.
        var offered = plugins.Select(plugin => plugin.Name).ToHashSet(StringComparer.Ordinal);
        var choices = plugins.Select(plugin => new PluginChoice(
            plugin.Id,
            plugin.Title.Length == 0 ? plugin.Name : plugin.Title,
            plugin.Description,
            Available: true)
        {
            SkillIds = skills.Select(skill => skill.Id).Where(id => PluginName(id) == plugin.Name).ToList()
        });
        // Account plugins that were not offered get an "account:" id prefix and are marked
        // unavailable. The reason text depends on whether the plugin is enabled.
        var hidden = account.Where(plugin => !offered.Contains(plugin.Name)).Select(plugin =>
            new PluginChoice("account:" + plugin.Id,
                plugin.DisplayName.Length == 0 ? plugin.Name : plugin.DisplayName,
                plugin.Description,
                Available: false)
            {
                UnavailableReason = plugin.Enabled
                    ? "Сервер не предоставил скиллы этого плагина для агентов."
                    : "Плагин выключен в «Кастомизации»."
            });
        var result = new List<PluginChoice>();
        result.AddRange(choices);
        result.AddRange(hidden);
        return result;
    }

    /// <summary>
    /// Unless exact, an empty list falls back to the catalog: with no skill ids and exact false,
    /// the catalog skills are used.
    /// </summary>
    public static SkillAccess Resolve(
        IReadOnlyList<string> skillIds,
        IReadOnlyList<string> pluginIds,
        IReadOnlyList<string> catalogSkills,
        IReadOnlyList<string> catalogPlugins,
        bool exact) =>
        new(exact || skillIds.Count > 0 ? skillIds : catalogSkills,
            exact || pluginIds.Count > 0 ? pluginIds : catalogPlugins);

    public static IReadOnlyList<string>? ToggleSkill(SkillAccess access, string id, bool enabled, bool exact)
    {
        var result = enabled
            ? Unique([.. access.SkillIds, id])
            : access.SkillIds.Where(item => item != id).ToList();
        // Matches Resolve, where a non-exact empty list would fall back to the catalog.
        return exact || result.Count > 0 ? result : null;
    }

    public static SkillAccess? TogglePlugin(SkillAccess access, PluginChoice plugin, bool enabled, bool exact)
    {
        // Disabling removes every skill of the plugin, including ones that were also enabled one
        // by one.
        var skills = enabled
            ? Unique([.. access.SkillIds, .. plugin.SkillIds])
            : access.SkillIds.Where(id => !plugin.SkillIds.Contains(id)).ToList();
        if (!exact && skills.Count == 0) return null;
        return new(skills, enabled
            ? Unique([.. access.PluginIds, plugin.Id])
            : access.PluginIds.Where(id => id != plugin.Id).ToList());
    }

    public static bool IsEnabled(PluginChoice plugin, SkillAccess access) => access.PluginIds.Contains(plugin.Id);

    /// <summary>
    /// Keeps the first occurrence of each id in its original order, using ordinal comparison.
    /// </summary>
    private static IReadOnlyList<string> Unique(IEnumerable<string> items)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>();
        result.AddRange(items.Where(seen.Add));
        return result;
    }
}

public sealed record ToolAccess(IReadOnlyList<string> Toolsets, IReadOnlyList<AgentIntegration> Integrations, bool Implicit = false);
public sealed record IntegrationRow(IntegrationConnection Connection, string IntegrationId, string Title, string Description, bool Available)
{
    /// <summary>
    /// Joins the raw connection value and the integration id with a colon.
    /// </summary>
    public string Id => AgentsRaw.Raw(Connection) + ":" + IntegrationId;
}
