namespace Zenvivia.UI.Projects;

/// <summary>What a row of the workspace file tree shows.</summary>
public enum TreeRowKind
{
    Directory,
    File,
    Note,
    Failure,
}
