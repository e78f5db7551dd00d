namespace Zenvivia.Core;

/// <summary>A login that is still open on this computer, with the token that opens doors.</summary>
public sealed record AuthSession(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAt,
    DateTimeOffset AccessTokenIssuedAt,
    string RefreshToken,
    string SessionId,
    string? DeviceId = null)
{
    /// <summary>
    /// Example: ExpiresIn 3600 at 10:00 gives an issue time of 10:00 and an expiry of 11:00.
    /// </summary>
    public static AuthSession From(TokenGrant grant, string? deviceId, DateTimeOffset now) =>
        new(grant.AccessToken, now.AddSeconds(grant.ExpiresIn), now, grant.RefreshToken, grant.SessionId, deviceId);
}
