namespace Zenvivia.UI.Settings.Tabs;

/// <summary>Чем кончилось действие из журнала.</summary>
public enum JournalRowOutcome
{
	Done,
	Denied,
	Failed,
}
