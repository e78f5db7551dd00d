namespace Zenvivia.UI.Agents;

/// <summary>The tabs of an agent's settings screen, in display order.</summary>
public enum SettingsTab
{
    Settings,
    Triggers,
    Runs,
}
