namespace Zenvivia.UI.Local;

/// <summary>Где чат выполняет работу.</summary>
public enum ExecutionPlace { Conversation, Cloud, ThisComputer, NewWorktree, Workspace }
