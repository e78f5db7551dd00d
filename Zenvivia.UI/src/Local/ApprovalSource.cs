namespace Zenvivia.UI.Local;

/// <summary>Кто разрешил действие.</summary>
public enum ApprovalSource { User, Rule, Mode }
