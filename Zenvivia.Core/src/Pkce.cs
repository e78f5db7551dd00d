using System.Security.Cryptography;
using System.Text;

namespace Zenvivia.Core;

/// <summary>
/// A PKCE (RFC 7636) verifier/challenge pair with the fixed <c>S256</c> method: a 32-byte
/// random verifier encoded as base64url, and a challenge that is the base64url of the
/// verifier's SHA-256.
/// </summary>
public sealed record Pkce
{
    public const string Method = "S256";

    public string Verifier { get; }
    public string Challenge { get; }

    public Pkce(string? verifier = null)
    {
        Verifier = verifier ?? RandomVerifier();
        Challenge = ChallengeFor(Verifier);
    }

    /// <summary>
    /// 32 random bytes give a 43-character base64url string without padding, within PKCE's 43–128
    /// length.
    /// </summary>
    public static string RandomVerifier() => Base64Url.Encode(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// A caller-supplied verifier is hashed as given, with no length or character check.
    /// </summary>
    public static string ChallengeFor(string verifier) => Base64Url.Encode(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));
}
