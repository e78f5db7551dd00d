/*
 * Identifies an opened skill: an installed one by id, or a built-in one by name.
 */
namespace Zenvivia.UI.Customization;

internal abstract record OpenedSkill
{
    public sealed record Installed(string Id) : OpenedSkill;
    public sealed record Builtin(string Name) : OpenedSkill;
}
