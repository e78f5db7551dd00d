namespace Zenvivia.Core.ToolActions;

/// <summary>Where a tool action stands.</summary>
public enum ActionState
{
    Running,
    Done,
    Failed,
    Denied,
    Canceled,
    WaitingForApproval,
    Waiting,
}
