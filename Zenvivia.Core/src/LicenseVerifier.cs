using System.Text;
using System.Text.Json.Nodes;

namespace Zenvivia.Core;

/// <summary>
/// Checks licence text against the embedded public keys. A licence reads
/// <c>v1.{key id}.{claims}.{signature}</c>: the claims are base64url JSON
/// (<c>product</c>, <c>licensee</c>, <c>servers</c>, <c>iat</c>, <c>exp</c> in epoch seconds) and
/// the Ed25519 signature, base64url too, covers the text before the last dot.
/// </summary>
public sealed class LicenseVerifier(IReadOnlyList<LicensePublicKey> keys)
{
    public const string Version = "v1";
    public const string Product = "zenvivia-desktop";

    public IReadOnlyList<LicensePublicKey> Keys { get; } = keys;

    public (LicenseToken? Token, LicenseError? Rejection) Check(string text)
    {
        var parts = text.Trim().Split('.');
        if (parts.Length != 4) return (null, LicenseError.Malformed);
        if (parts[0] != Version) return (null, LicenseError.UnsupportedVersion);
        var key = Keys.FirstOrDefault(candidate => candidate.Id == parts[1]);
        if (key is null) return (null, LicenseError.UnknownKey);
        var signature = Base64Url.Decode(parts[3]);
        var payload = Base64Url.Decode(parts[2]);
        if (signature is null || payload is null) return (null, LicenseError.Malformed);
        var signed = Encoding.ASCII.GetBytes(string.Join('.', parts[..3]));
        if (!key.Verify(signed, signature)) return (null, LicenseError.BadSignature);
        var json = Json.Parse(payload);
        if (Json.Str(json.At("product")) != Product) return (null, LicenseError.WrongProduct);
        if (json.At("iat").Int() is not { } issued || json.At("exp").Int() is not { } expires) return (null, LicenseError.Malformed);
        var servers = json.At("servers").Arr().Select(Json.Str).OfType<string>().ToList();
        var claims = new LicenseClaims(json.At("licensee").Str() ?? "", servers,
            DateTimeOffset.FromUnixTimeSeconds(issued), DateTimeOffset.FromUnixTimeSeconds(expires));
        return (new LicenseToken(text.Trim(), claims), null);
    }
}
