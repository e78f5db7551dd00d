namespace Zenvivia.Core.Screen;

/// <summary>One top-level system window: its id, the app that owns it, and where it sits.</summary>
/// <param name="Id">The window's id (0 when the enumeration could not supply one).</param>
/// <param name="Pid">The owning process id.</param>
/// <param name="Frame">The window rect in global top-left coordinates.</param>
/// <param name="Layer">The z-order layer when known (0 otherwise).</param>
/// <param name="Title">The window title, when it has one and it's readable.</param>
/// <param name="OnScreen">Whether the window is shown on screen (not minimized or hidden).</param>
public sealed record SystemWindow(uint Id, int Pid, ScreenRect Frame, int Layer = 0, string? Title = null, bool OnScreen = true);

/// <summary>One recognized text run on the screen: what it says and where it sits.</summary>
/// <param name="Text">The recognized string.</param>
/// <param name="Box">The run's rect in global top-left coordinates.</param>
public sealed record RecognizedText(string Text, ScreenRect Box);
