namespace Zenvivia.Core.Customization;

/// <summary>Which catalog section a skill sits in (see <see cref="Skill.Source"/>); built-ins are
/// the product's own skills.</summary>
public enum SkillSource
{
    Personal,
    Team,
    Company,
    Shared,
    BuiltIn,
}
