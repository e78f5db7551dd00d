namespace Zenvivia.UI.Local;

/// <summary>Where a new chat's work runs: only the conversation, this computer's folder, the cloud, a workspace, or a new worktree.</summary>
public enum ExecutionPlace
{
    Conversation,
    ThisComputer,
    Cloud,
    Workspace,
    NewWorktree,
}
