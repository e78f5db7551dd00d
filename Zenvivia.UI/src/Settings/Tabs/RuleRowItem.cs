/*
 * Wraps one policy rule for display, exposing its effect as a title and three flags, its subject
 * text and kind, and its folder, and handing removal to the owner's RemoveRule action.
 */
namespace Zenvivia.UI.Settings.Tabs;

/// <summary>Одна запись политики: решение, предмет и папка.</summary>
public sealed class RuleRowItem
{
	private readonly SettingsActions actions;

	public RuleRowItem(RuleRow rule, int index, SettingsActions actions)
	{
		this.actions = actions;
		Rule = rule;
		// Odd indexes set IsAlternate: index 1 gives true, index 2 false.
		IsAlternate = index % 2 == 1;
	}

	public RuleRow Rule { get; }
	public string EffectTitle => RuleRowEffects.Title(Rule.Effect);
	public bool IsAllow => Rule.Effect == RuleRowEffect.Allow;
	public bool IsAsk => Rule.Effect == RuleRowEffect.Ask;
	public bool IsDeny => Rule.Effect == RuleRowEffect.Deny;
	public string Subject => Rule.Subject.Text;
	public bool IsRead => Rule.Subject.Kind == RuleRowSubjectKind.Read;
	public bool IsWrite => Rule.Subject.Kind == RuleRowSubjectKind.Write;

	/// <summary>
	/// Only Read and Write subjects get a tooltip; any other kind gives null.
	/// </summary>
	public string? SubjectTip => Rule.Subject.Kind switch
	{
		RuleRowSubjectKind.Read => "Чтение",
		RuleRowSubjectKind.Write => "Запись",
		_ => null,
	};

	public string? FolderName => Rule.FolderName;
	public bool IsAlternate { get; }

	/// <summary>Только передаёт запрос владельцу.</summary>
	public void Remove() => actions.RemoveRule(Rule);
}
