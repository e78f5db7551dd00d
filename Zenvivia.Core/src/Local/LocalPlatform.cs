namespace Zenvivia.Core.Local;

/// <summary>The platform word the server knows this computer by.</summary>
internal static class LocalPlatform
{
    public static string Name =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
}
