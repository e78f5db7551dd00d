namespace Zenvivia.UI.Projects;

/// <summary>The tabs of a project page.</summary>
public enum ProjectTab
{
    Chats,
    Files,
    Settings,
}
