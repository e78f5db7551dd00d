namespace Zenvivia.Core;

/// <summary>Why a sign-in did not complete.</summary>
public enum SignInFailure
{
    /// <summary>
    /// Cancelled is the first member, so it is the default value.
    /// </summary>
    Cancelled,
    InvalidCallback,
    StateMismatch,
    MissingCode,
    Denied,
    Rejected,
    Connection,
    InvalidResponse,
    AlreadyInProgress,
    Storage,
    Presentation
}
