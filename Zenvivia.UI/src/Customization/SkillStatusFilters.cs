/*
 * Gives each status filter its display title. Any value other than Enabled or Disabled reads as
 * any status.
 */
namespace Zenvivia.UI.Customization;

internal static class SkillStatusFilters
{
    public static string Title(this SkillStatusFilter filter) => filter switch
    {
        SkillStatusFilter.Enabled => "Включённые",
        SkillStatusFilter.Disabled => "Выключенные",
        _ => "Любой статус",
    };
}
