namespace Zenvivia.UI.MenuBar;

/// <summary>What the menu bar says of the link to the server.</summary>
public enum MenuBarLinkKind
{
    SignedOut,
    Connecting,
    Online,
    Offline,
    Attention,
}
