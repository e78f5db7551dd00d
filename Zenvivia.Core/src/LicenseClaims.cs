namespace Zenvivia.Core;

/// <summary>What a verified licence grants: to whom, for which servers and for how long.</summary>
public sealed record LicenseClaims(string Licensee, IReadOnlyList<string> Servers, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt)
{
    /// <summary>Whether the licence names this server's host (compared without case).</summary>
    public bool Covers(string serverHost) => Servers.Any(server => string.Equals(server, serverHost, StringComparison.OrdinalIgnoreCase));
}
