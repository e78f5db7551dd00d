namespace Zenvivia.UI.Customization;

/// <summary>The skills tab's catalog switch: every skill, or the installed ones only.</summary>
internal enum SkillCatalog
{
    All,
    Installed,
}

internal enum SkillStatusFilter
{
    All,
    Enabled,
    Disabled,
}

/// <summary>How the skill editor shows SKILL.md: rendered or as source.</summary>
internal enum SkillViewMode
{
    Preview,
    Code,
}

/// <summary>Whom the share sheet lists: people or teams.</summary>
internal enum ShareAudience
{
    People,
    Teams,
}
