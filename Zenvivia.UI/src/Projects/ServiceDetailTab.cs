namespace Zenvivia.UI.Projects;

/// <summary>The tabs of a single service's page.</summary>
public enum ServiceDetailTab
{
    Overview,
    Logs,
}
