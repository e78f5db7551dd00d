namespace Zenvivia.Core.Local;

/// <summary>How a journalled action ended.</summary>
public enum JournalOutcome { Ok, Denied, Failed }
