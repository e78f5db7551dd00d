namespace Zenvivia.Core.Local;

/// <summary>What a stored permission rule does.</summary>
public enum RuleEffect { Allow, Ask, Deny }
