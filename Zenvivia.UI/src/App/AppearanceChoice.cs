namespace Zenvivia.UI.App;

/// <summary>How the window looks; settings.json keeps it in lower case, and Glass is the default.</summary>
public enum AppearanceChoice
{
    System,
    Light,
    Dark,
    Glass,
}
