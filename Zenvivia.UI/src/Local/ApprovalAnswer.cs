namespace Zenvivia.UI.Local;

/// <summary>Ответ человека на запрос разрешения.</summary>
public enum ApprovalAnswer { AllowOnce, AllowAlwaysInFolder, Deny }
