namespace Zenvivia.UI.SignIn;

/// <summary>Where the sign-in page is in one attempt.</summary>
public enum SignInPhase
{
    Idle,
    WaitingForBrowser,
    Finishing,
    Failed,
    TimedOut,
}
