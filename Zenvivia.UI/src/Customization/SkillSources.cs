using Zenvivia.Core.Customization;

namespace Zenvivia.UI.Customization;

/// <summary>Texts of the skill sources: a row's badge and the source filter's options.</summary>
internal static class SkillSources
{
    public static string Label(SkillSource source) => source switch
    {
        SkillSource.Personal => "Личный",
        SkillSource.Team => "Команда",
        SkillSource.Company => "Компания",
        SkillSource.Shared => "Доступен вам",
        _ => "Встроенный",
    };

    public static string FilterLabel(SkillSource source) => source switch
    {
        SkillSource.Personal => "Личные",
        SkillSource.Team => "Командные",
        SkillSource.Company => "Компании",
        SkillSource.Shared => "Доступные вам",
        _ => "Встроенные",
    };
}
