namespace Zenvivia.UI.Local;

/// <summary>Вид состояния связи этого компьютера с сервером.</summary>
public enum LinkStateKind { Stopped, SignedOut, Connecting, Online, Offline, Disabled, UpdateRequired, TerminalCrashed, BrowserCrashed }
