namespace Zenvivia.Core.Screen;

/// <summary>A program as the gate and the executor name it: its process (0 when not running), bundle id and name.</summary>
public sealed record AppIdentity(int Pid, string? BundleId, string Name);

/// <summary>A script a program command runs through the program's own automation.</summary>
public sealed record AppScript(string BundleId, string Source);
