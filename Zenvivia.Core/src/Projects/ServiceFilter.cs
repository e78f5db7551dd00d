namespace Zenvivia.Core.Projects;

/// <summary>Which services a list shows.</summary>
public enum ServiceFilter
{
    All,
    Running,
    Attention,
    Stopped,
}
