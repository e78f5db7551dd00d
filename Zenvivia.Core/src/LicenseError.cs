namespace Zenvivia.Core;

/// <summary>Why a license was not accepted.</summary>
public enum LicenseError
{
    /// <summary>
    /// Malformed is the first member, so it is the default value.
    /// </summary>
    Malformed,
    UnsupportedVersion,
    UnknownKey,
    BadSignature,
    WrongProduct,
    WrongServer
}
