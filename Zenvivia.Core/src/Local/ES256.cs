using System.Security.Cryptography;

namespace Zenvivia.Core.Local;

/// <summary>ECDSA P-256 with SHA-256, as JWS names it: keys as base64url SubjectPublicKeyInfo, signatures as r‖s.</summary>
internal static class ES256
{
    /// <summary>Null when the text is not a P-256 public key.</summary>
    public static ECDsa? ImportPublicKey(string publicKey)
    {
        if (Base64Url.Decode(publicKey) is not { } der) return null;
        var key = ECDsa.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(der, out _);
            if (key.KeySize == 256) return key;
        }
        catch (CryptographicException)
        {
        }
        key.Dispose();
        return null;
    }

    public static bool IsValid(string signature, byte[] signingInput, string publicKey)
    {
        using var key = ImportPublicKey(publicKey);
        return key is not null && Base64Url.Decode(signature) is { Length: 64 } raw
            && key.VerifyData(signingInput, raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
}
