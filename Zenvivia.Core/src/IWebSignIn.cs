namespace Zenvivia.Core;

/// <summary>One browser sign-in: shows the authorization page and returns the callback it reached.</summary>
public interface IWebSignIn : IAsyncDisposable
{
    /// <summary>The address the authorization page redirects back to.</summary>
    string RedirectUri { get; }

    /// <summary>
    /// Cancellation is required here, unlike the other calls. Dispose the instance once this
    /// sign-in ends.
    /// </summary>
    Task<Uri> AuthenticateAsync(Uri authorizationUrl, CancellationToken cancellation);
}
