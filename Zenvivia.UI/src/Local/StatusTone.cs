namespace Zenvivia.UI.Local;

/// <summary>The colour of a status dot: a device's link, or the menu bar's state.</summary>
public enum StatusTone
{
    Online,
    Ready,
    Idle,
    Busy,
    Attention,
    Offline,
}
