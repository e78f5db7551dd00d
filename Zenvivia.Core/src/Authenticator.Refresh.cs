namespace Zenvivia.Core;

public sealed partial class Authenticator
{
    /// <summary>
    /// Asks the server for a new token pair for this session. It runs without the caller's
    /// cancellation, because the refresh is shared by every caller waiting on it.
    /// </summary>
    private Task<TokenGrant> RequestRefreshAsync(AuthSession current, DeviceProof? proof) =>
        oauth.RefreshAsync(current.RefreshToken, proof);
}
