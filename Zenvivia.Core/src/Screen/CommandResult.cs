namespace Zenvivia.Core.Screen;

/// <summary>
/// What `system.command.run` yields: the command's output and whether that
/// output was truncated.
/// </summary>
public sealed record CommandResult(string BundleId, string Name, string Output, bool Truncated);
