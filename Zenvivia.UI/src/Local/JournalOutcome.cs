namespace Zenvivia.UI.Local;

/// <summary>Чем кончилось действие в журнале.</summary>
public enum JournalOutcome { Ok, Denied, Failed }
