using System.Security.Cryptography;

namespace Zenvivia.Core;

/// <summary>An Ed25519 public key that licences are signed against.</summary>
public sealed class LicensePublicKey
{
    private readonly byte[] raw;

    private LicensePublicKey(byte[] raw)
    {
        this.raw = raw;
        Id = Convert.ToHexStringLower(SHA256.HashData(raw))[..16];
    }

    /// <summary>Names the key inside a licence: the first 8 bytes of the key's SHA-256, in hex.</summary>
    public string Id { get; }

    /// <summary>The key from its 32 encoded bytes; <see langword="null"/> when they encode no curve point.</summary>
    public static LicensePublicKey? FromRaw(byte[] raw) => Ed25519.Decode(raw) is null ? null : new LicensePublicKey([.. raw]);

    public bool Verify(ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature) => Ed25519.Verify(raw, message, signature);
}
