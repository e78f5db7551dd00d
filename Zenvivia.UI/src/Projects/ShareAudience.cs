namespace Zenvivia.UI.Projects;

/// <summary>Whom the share sheet lists: people or teams.</summary>
public enum ShareAudience
{
    Users,
    Teams,
}
