namespace Zenvivia.Core.Local;

/// <summary>The user's answer to an approval request.</summary>
public enum ApprovalAnswer { AllowOnce, AllowAlwaysInFolder, Deny }
