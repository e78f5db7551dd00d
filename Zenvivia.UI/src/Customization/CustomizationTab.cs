namespace Zenvivia.UI.Customization;

/// <summary>The section's tabs, in the order they are shown.</summary>
public enum CustomizationTab
{
    Skills,
    Workflows,
    Integrations,
    Plugins,
}
