namespace Zenvivia.UI.Transcriber;

/// <summary>One item of an overflow menu; a null item in a list stands for a separator.</summary>
public sealed record MenuAction(string Title, Action Run, bool IsEnabled = true);
