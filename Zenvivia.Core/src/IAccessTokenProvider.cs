namespace Zenvivia.Core;

/// <summary>Supplies the access token for calls to the service.</summary>
public interface IAccessTokenProvider
{
    /// <summary>The current access token.</summary>
    Task<string> AccessTokenAsync(CancellationToken cancellation = default);

    /// <summary>A token to use after the service rejected <paramref name="rejected"/>.</summary>
    Task<string> AccessTokenAfterRejectionAsync(string rejected, CancellationToken cancellation = default);
}
