namespace Zenvivia.UI.Projects;

/// <summary>The tabs of a workspace page.</summary>
public enum WorkspaceTab
{
    Chats,
    Files,
    Diff,
    Terminal,
    Services,
    Settings,
}
