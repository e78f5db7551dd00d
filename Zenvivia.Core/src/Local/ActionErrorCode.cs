namespace Zenvivia.Core.Local;

/// <summary>The closed set of error codes a call result can carry (see <see cref="ActionErrorCodes.Wire"/>).</summary>
public enum ActionErrorCode
{
    Denied, ApprovalTimeout, DecisionInvalid, WorkspaceUnknown, PathInvalid, NotFound, FileTooLarge, SecretBlocked,
    Cancelled, Unsupported, Internal, Paused, PermissionRequired, Stale,
    Transport, Service, Setup, Declined, TimedOut, Disabled, Permission, Input,
}
