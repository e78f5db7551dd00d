namespace Zenvivia.UI.Activity;

/// <summary>The person's answer to a permission prompt.</summary>
public enum PermissionDecision
{
    AllowOnce,
    AllowAlwaysInFolder,
    StopAsking,
    Deny,
}
