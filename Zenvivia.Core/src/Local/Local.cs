/*
 * Holds the one public key used to check signed access decisions, the fixed string names for
 * decision failures and action error codes, and the verifier that decides whether an ActionCall
 * may run. Verify splits the call's Decision token into header, claims and signature. It checks
 * the header's algorithm and key id, then the ES256 signature over "header.claims". Only after
 * that does it compare the claims with the verifier's DeviceId and the call's id, action,
 * workspace and argument fingerprint, and finally check the token's times against a 30-second
 * leeway. It returns the first failure it finds, or null when every check passes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Local;

/// <summary>One cryptographic verifier, identified by <c>kid</c>.</summary>
public sealed record ServerKey(string Kid, string PublicKey)
{
    /// <summary>
    /// Serialises to the same "kid" and "public_key" fields that FromJson reads back.
    /// </summary>
    internal JsonObject Json => new() { ["kid"] = Kid, ["public_key"] = PublicKey };

    /// <summary>
    /// Returns null unless both fields are present as strings, so a partial key object never yields
    /// a ServerKey.
    /// </summary>
    internal static ServerKey? FromJson(JsonNode? node)
    {
        var kid = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "kid"));
        var key = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "public_key"));
        return kid is not null && key is not null ? new ServerKey(kid, key) : null;
    }
}

/// <summary>Why an <see cref="AccessDecision"/> did not release, stable for every implementation and binding.</summary>
public static class AccessDecisionFailures
{
    /// <summary>
    /// The discard arm catches every value not listed, so NotYetValid and any undefined enum value
    /// both map to "notYetValid".
    /// </summary>
    public static string Name(this AccessDecisionFailure failure) => failure switch
    {
        AccessDecisionFailure.Missing => "missing",
        AccessDecisionFailure.Malformed => "malformed",
        AccessDecisionFailure.Algorithm => "algorithm",
        AccessDecisionFailure.UnknownKey => "unknownKey",
        AccessDecisionFailure.Signature => "signature",
        AccessDecisionFailure.Issuer => "issuer",
        AccessDecisionFailure.Audience => "audience",
        AccessDecisionFailure.Call => "call",
        AccessDecisionFailure.Action => "action",
        AccessDecisionFailure.Workspace => "workspace",
        AccessDecisionFailure.Arguments => "arguments",
        AccessDecisionFailure.Expired => "expired",
        _ => "notYetValid",
    };
}

/// <summary>Verifies the JWS release for one action, from byte zero of the signing input.</summary>
public sealed class AccessDecisionVerifier
{
    /// <param name="deviceId">this endpoint's stable id, the decision's intended audience.</param>
    public AccessDecisionVerifier(ServerKey serverKey, string deviceId)
    {
        ServerKey = serverKey;
        DeviceId = deviceId;
    }

    public ServerKey ServerKey { get; }
    public string DeviceId { get; }

    /// <summary>SHA-256 over the exact argument bytes, unpadded base64url.</summary>
    public static string Fingerprint(string arguments)
        => Base64Url.Encode(SHA256.HashData(Encoding.UTF8.GetBytes(arguments)));

    /// <returns>the failure, or <c>null</c> exactly when the release may execute.</returns>
    public AccessDecisionFailure? Verify(ActionCall call, DateTimeOffset? now = null)
    {
        var token = call.Decision;
        var expectedArgs = call.Args;
        // An empty or absent token, or a call with no Args, fails as Missing before any parsing,
        // because the argument fingerprint below needs Args.
        if (token is not { Length: > 0 } || expectedArgs is null)
        {
            return AccessDecisionFailure.Missing;
        }
        // The token must split into exactly three dot-separated parts, and the first two must
        // decode to JSON objects; one extra dot makes it Malformed.
        var parts = token.Split('.');
        if (parts.Length != 3 || Part(parts[0]) is not { } header || Part(parts[1]) is not { } claims)
        {
            return AccessDecisionFailure.Malformed;
        }
        // The algorithm is pinned to ES256, so a token naming any other algorithm never reaches
        // the signature check.
        if (Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(header, "alg")) != "ES256")
        {
            return AccessDecisionFailure.Algorithm;
        }
        // Only the single configured key is accepted, so any other kid fails as UnknownKey even if
        // it would otherwise verify.
        if (Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(header, "kid")) != ServerKey.Kid)
        {
            return AccessDecisionFailure.UnknownKey;
        }
        // Everything below trusts the message, so it proves the server key signed it first; then the token must
        // be for this device, this call, this act, this workspace, these bytes, now.
        var signingInput = Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]);
        if (!ES256.IsValid(parts[2], signingInput, ServerKey.PublicKey))
        {
            return AccessDecisionFailure.Signature;
        }
        if (Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(claims, "iss")) != "zenvivia")
        {
            return AccessDecisionFailure.Issuer;
        }
        if (Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(claims, "aud")) != DeviceId)
        {
            return AccessDecisionFailure.Audience;
        }
        if (Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(claims, "call")) != call.Id)
        {
            return AccessDecisionFailure.Call;
        }
        if (Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(claims, "act")) != call.Action)
        {
            return AccessDecisionFailure.Action;
        }
        // A missing "ws" claim is read as an empty string, so it matches only a call whose
        // WorkspaceId is empty, which is what FromMessage gives when "workspace_id" is absent.
        if ((Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(claims, "ws")) ?? "") != call.WorkspaceId)
        {
            return AccessDecisionFailure.Workspace;
        }
        // The hash is taken over the argument string exactly as sent, so any change to its bytes,
        // even whitespace, changes the fingerprint.
        if (Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(claims, "args")) != Fingerprint(expectedArgs))
        {
            return AccessDecisionFailure.Arguments;
        }
        // Unlike "iat", "exp" is required, and its absence counts as Malformed.
        if (WireJson.Number(Zenvivia.Core.Json.At(claims, "exp")) is not { } exp)
        {
            return AccessDecisionFailure.Malformed;
        }
        // Passing now lets a caller fix the verification time; otherwise the current UTC time is
        // used.
        var verifiedAt = UnixTime.Seconds(now ?? DateTimeOffset.UtcNow);
        // With exp = 1000, a check at 1030 still passes and one at 1031 fails as Expired.
        if (verifiedAt > exp + ClockLeeway.TotalSeconds)
        {
            return AccessDecisionFailure.Expired;
        }
        // "iat" is optional; when present, a token issued at 1000 is rejected as NotYetValid
        // before 970.
        if (WireJson.Number(Zenvivia.Core.Json.At(claims, "iat")) is { } iat && verifiedAt < iat - ClockLeeway.TotalSeconds)
        {
            return AccessDecisionFailure.NotYetValid;
        }
        return null;
    }

    /// <summary>
    /// Returns null when the base64url decoding fails or the parsed JSON is not an object.
    /// </summary>
    private static JsonObject? Part(string part)
    {
        return Base64Url.Decode(part) is { } bytes && Zenvivia.Core.Json.Parse(bytes) is JsonObject obj ? obj : null;
    }

    public static readonly TimeSpan ClockLeeway = TimeSpan.FromSeconds(30);
}

/// <summary>The stable wire form of every <see cref="ActionErrorCode"/>: unknown stays <c>internal</c>.</summary>
public static class ActionErrorCodes
{
    /// <summary>
    /// Any value not listed falls back to "internal", the same string as the Internal code.
    /// </summary>
    public static string Wire(this ActionErrorCode code) => code switch
    {
        ActionErrorCode.Denied => "denied",
        ActionErrorCode.ApprovalTimeout => "approval_timeout",
        ActionErrorCode.DecisionInvalid => "decision_invalid",
        ActionErrorCode.WorkspaceUnknown => "workspace_unknown",
        ActionErrorCode.PathInvalid => "path_invalid",
        ActionErrorCode.NotFound => "not_found",
        ActionErrorCode.FileTooLarge => "file_too_large",
        ActionErrorCode.SecretBlocked => "secret_blocked",
        ActionErrorCode.Cancelled => "cancelled",
        ActionErrorCode.Unsupported => "unsupported",
        ActionErrorCode.Internal => "internal",
        ActionErrorCode.Paused => "paused",
        ActionErrorCode.PermissionRequired => "permission_required",
        ActionErrorCode.Stale => "stale",
        _ => "internal",
    };

    /// <summary>Every code, exactly as defined here (enumerated at runtime).</summary>
    public static IReadOnlyList<ActionErrorCode> All { get; } = Enum.GetValues<ActionErrorCode>();
}
