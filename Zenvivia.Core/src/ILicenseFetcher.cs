namespace Zenvivia.Core;

/// <summary>Fetches the license answer from the service.</summary>
public interface ILicenseFetcher
{
    /// <summary>
    /// Cancellation defaults to none, so a caller that omits it cannot abort the fetch.
    /// </summary>
    Task<LicenseAnswer> FetchAsync(CancellationToken cancellation = default);
}
