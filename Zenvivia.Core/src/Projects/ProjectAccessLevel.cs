namespace Zenvivia.Core.Projects;

/// <summary>The caller's level on a project (wire "owner", "editor", "reader"). Owner comes first: a missing
/// level reads as the default and keeps the entry editable.</summary>
public enum ProjectAccessLevel
{
    Owner,
    Editor,
    Reader,
}
