namespace Zenvivia.UI.Local;

/// <summary>Что делает правило папки.</summary>
public enum RuleEffect { Allow, Ask, Deny }
