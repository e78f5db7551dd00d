namespace Zenvivia.Core.Screen;

/// <summary>Whether a program command only reads or changes what is on screen.</summary>
public enum AppCommandEffect { Read, Navigate }

/// <summary>What a command parameter takes.</summary>
public enum AppCommandParameterKind { WebAddress, Folder, Path, Window, Windows, ScreenshotFiles, StrokePath, Place }
