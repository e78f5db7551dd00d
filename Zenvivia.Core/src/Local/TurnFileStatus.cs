namespace Zenvivia.Core.Local;

/// <summary>What a turn did to a file.</summary>
public enum TurnFileStatus { Added, Modified, Deleted }
