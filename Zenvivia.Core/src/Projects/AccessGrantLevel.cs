namespace Zenvivia.Core.Projects;

/// <summary>The level a project grant gives (wire "reader", "editor").</summary>
public enum AccessGrantLevel
{
    Reader,
    Editor,
}
