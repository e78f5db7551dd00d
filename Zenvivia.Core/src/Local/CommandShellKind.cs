namespace Zenvivia.Core.Local;

/// <summary>The family of shell a command runs in.</summary>
public enum CommandShellKind { Posix, PowerShell, Cmd }
