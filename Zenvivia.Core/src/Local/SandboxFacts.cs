using System.Diagnostics.CodeAnalysis;

namespace Zenvivia.Core.Local;

/// <summary>
/// Какие гарантии даёт песочница на этой системе.
/// </summary>
public sealed record SandboxFacts
{
    public required string Kind { get; init; }
    public required bool IsAvailable { get; init; }

    /// <summary>Закрыта ли сеть; на Windows механизма запрета нет.</summary>
    public required bool NetworkIsolation { get; init; }

    /// <summary>
    /// Закрыты ли все хранилища секретов; полностью это выполняется только на macOS.
    /// </summary>
    public required bool HidesAllSecretStores { get; init; }

    /// <summary>
    /// Песочница macOS.
    /// </summary>
    public static SandboxFacts Seatbelt { get; } = new()
    {
        Kind = "seatbelt",
        IsAvailable = true,
        NetworkIsolation = true,
        HidesAllSecretStores = true,
    };

    /// <summary>Низкая целостность Windows: без запрета сети и без закрытия всех хранилищ секретов.</summary>
    public static SandboxFacts LowIntegrity { get; } = new()
    {
        Kind = "low-integrity",
        IsAvailable = true,
        NetworkIsolation = false,
        HidesAllSecretStores = false,
    };

    /// <summary>
    /// None marks a system with no isolation. It promises nothing.
    /// </summary>
    public static SandboxFacts None { get; } = new()
    {
        Kind = "none",
        IsAvailable = false,
        NetworkIsolation = false,
        HidesAllSecretStores = false,
    };

    /// <summary>
    /// This uses the same order of checks as Sandboxes.ForCurrentPlatform, so the reported facts
    /// match the chosen sandbox.
    /// </summary>
    public static SandboxFacts Current => OperatingSystem.IsMacOS() ? Seatbelt
        : OperatingSystem.IsWindows() ? LowIntegrity
        : None;
}
