namespace Zenvivia.Core;

/// <summary>Starts browser sign-ins.</summary>
public interface IWebSignInPresenter
{
    /// <summary>
    /// Each call starts a separate sign-in, and the caller must dispose the returned instance.
    /// </summary>
    IWebSignIn Begin();
}
