/*
 * Variants that each carry one model and expose a string Id: a fixed prefix, plus the skill or
 * resource id for the rename, share and delete variants.
 */
namespace Zenvivia.UI.Customization;

using System;

abstract record SkillsSheet
{
    /// <summary>
    /// The prefix keeps ids apart across variants; for skill 7, rename and delete give "rename:7"
    /// and "delete:7".
    /// </summary>
    public abstract String Id { get; }

    public sealed record Upload(SkillUploadModel Model) : SkillsSheet
    {
        public override String Id => "upload";
    }
    public sealed record Rename(SkillRenameModel Model) : SkillsSheet
    {
        public override String Id => $"rename:{this.Model.Skill.Id}";
    }
    public sealed record Share(ShareModel Model) : SkillsSheet
    {
        public override String Id => $"share:{this.Model.ResourceId}";
    }
    public sealed record Delete(SkillDeleteModel Model) : SkillsSheet
    {
        public override String Id => $"delete:{this.Model.Skill.Id}";
    }
}
