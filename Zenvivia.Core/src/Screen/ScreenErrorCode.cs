namespace Zenvivia.Core.Screen;

/// <summary>The stable error codes of a screen answer; the wire name is the snake_case member name.</summary>
public enum ScreenErrorCode { Unsupported, NotFound, Denied, Cancelled, Stale, Internal, Paused, PermissionRequired, ApprovalTimeout, Obscured }
