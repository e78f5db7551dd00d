using System.Diagnostics.CodeAnalysis;

namespace Zenvivia.Core.Local;

/// <summary>
/// Выбор песочницы по системе.
/// </summary>
internal static class Sandboxes
{
    /// <summary>Песочница этой системы: на macOS — программа песочницы, на Windows — низкая целостность, иначе — никакой.</summary>
    public static ISandbox ForCurrentPlatform(string storageDirectory) =>
        OperatingSystem.IsMacOS() ? new SeatbeltSandbox()
        : OperatingSystem.IsWindows() ? new LowIntegritySandbox(new WindowsIntegrityLabeler(), new WindowsPathPinner(),
            Path.Combine(storageDirectory, "sandbox-labels.json"))
        : new UnavailableSandbox();
}
