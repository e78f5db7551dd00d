/*
 * Wraps one journal row for display, turning its date into a local hours-and-minutes time, joining
 * folder name and approval into one trailing line, and mapping the outcome to flags and a label.
 */
using System.Globalization;

namespace Zenvivia.UI.Settings.Tabs;

/// <summary>Одна строка журнала.</summary>
public sealed class JournalRowItem
{
	public JournalRowItem(JournalRow row, int index)
	{
		Row = row;
		// Odd indexes set IsAlternate: index 3 gives true, index 0 false.
		IsAlternate = index % 2 == 1;
	}

	public JournalRow Row { get; }
	public string Time => Row.Date.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
	public string Title => Row.Title;
	public bool IsCode => Row.IsCode;
	public string Trailing => Row.FolderName + " · " + Row.Approval;
	public bool IsDone => Row.Outcome == JournalRowOutcome.Done;
	public bool IsDenied => Row.Outcome == JournalRowOutcome.Denied;
	public bool IsFailed => Row.Outcome == JournalRowOutcome.Failed;

	public string OutcomeName => Row.Outcome switch
	{
		JournalRowOutcome.Done => "Выполнено",
		JournalRowOutcome.Denied => "Отклонено",
		_ => "Ошибка",
	};

	public bool IsAlternate { get; }
}
