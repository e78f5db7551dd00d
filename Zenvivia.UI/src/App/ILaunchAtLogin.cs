namespace Zenvivia.UI.App;

/// <summary>Whether the program starts when the person signs in to the computer.</summary>
public interface ILaunchAtLogin
{
    bool IsEnabled { get; }

    /// <summary>Turns the start at login on or off; false when the system refused.</summary>
    bool TrySet(bool enabled);
}
