/*
 * Describes how a confined run is set up: whether it may use the network, plus its workspace,
 * temporary, service, denied and guarded paths and its hiding rules. NetworkAccesses maps the
 * network choice to display text and to a wire string, and back.
 */
namespace Zenvivia.Core.Local;

/// <summary>сеть запуска: открыта или закрыта</summary>
public static class NetworkAccesses
{
    public static IReadOnlyList<NetworkAccess> All { get; } = [NetworkAccess.Open, NetworkAccess.Closed];

    /// <summary>
    /// Any value other than Open reads as closed, both in display text and on the wire.
    /// </summary>
    public static string Title(this NetworkAccess access) => access == NetworkAccess.Open ? "сеть открыта" : "сеть закрыта";

    public static string Wire(this NetworkAccess access) => access == NetworkAccess.Open ? "open" : "closed";

    /// <summary>
    /// Accepts only the exact lowercase wire strings; anything else, including null, gives null.
    /// </summary>
    public static NetworkAccess? Parse(string? text) => text switch
    {
        "open" => NetworkAccess.Open,
        "closed" => NetworkAccess.Closed,
        _ => null
    };
}

public sealed record SandboxConfiguration
{
    public required string Workspace { get; init; }

    public required IReadOnlyList<string> TemporaryDirectories { get; init; }

    public IReadOnlyList<string> WritableServiceDirectories { get; init; } = [];

    public IReadOnlyList<string> DeniedPaths { get; init; } = [];

    public IReadOnlyList<string> ReadGuardedPaths { get; init; } = [];

    public IReadOnlyList<IgnoreRules.SandboxRule> HiddenRules { get; init; } = [];

    public IgnoreRules? Ignore { get; init; }

    public string? HiddenRoot { get; init; }

    public required NetworkAccess Network { get; init; }

    /// <summary>
    /// Lists are compared element by element in order, so the same paths listed in another order
    /// make two configurations unequal.
    /// </summary>
    public bool Equals(SandboxConfiguration? other) =>
        other is not null
        && Workspace == other.Workspace
        && Network == other.Network
        && TemporaryDirectories.SequenceEqual(other.TemporaryDirectories)
        && WritableServiceDirectories.SequenceEqual(other.WritableServiceDirectories)
        && DeniedPaths.SequenceEqual(other.DeniedPaths)
        && ReadGuardedPaths.SequenceEqual(other.ReadGuardedPaths)
        && HiddenRules.SequenceEqual(other.HiddenRules);

    /// <summary>
    /// The hash uses only list counts, which equal configurations always share.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Workspace, Network, DeniedPaths.Count, HiddenRules.Count);
}
