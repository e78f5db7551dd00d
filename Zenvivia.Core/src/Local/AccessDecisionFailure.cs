namespace Zenvivia.Core.Local;

/// <summary>Why a server-signed release was refused.</summary>
public enum AccessDecisionFailure
{
    Missing, Malformed, Algorithm, UnknownKey, Signature, Issuer, Audience, Call, Action, Workspace, Arguments, Expired, NotYetValid,
}
