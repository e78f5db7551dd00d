namespace Zenvivia.Core.Projects;

/// <summary>Whether a project chat is plain or runs on a machine (a workspace).</summary>
public enum ProjectExecutionMode
{
    Chat,
    Machine,
}
