namespace Zenvivia.Core;

/// <summary>Whether the client holds a usable sign-in.</summary>
public enum AuthStatus
{
    /// <summary>
    /// SignedOut is the first member, so it is the default value.
    /// </summary>
    SignedOut,
    SignedIn,
    SignInRequired
}
