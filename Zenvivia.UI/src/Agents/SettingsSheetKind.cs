namespace Zenvivia.UI.Agents;

/// <summary>The sheets the settings screen opens over itself.</summary>
public enum SettingsSheetKind
{
    Unsaved,
    DeleteAgent,
    Publish,
    Archive,
}
