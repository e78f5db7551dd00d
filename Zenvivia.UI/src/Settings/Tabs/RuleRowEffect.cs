namespace Zenvivia.UI.Settings.Tabs;

/// <summary>Следствие правила.</summary>
public enum RuleRowEffect
{
	Allow,
	Ask,
	Deny,
}
