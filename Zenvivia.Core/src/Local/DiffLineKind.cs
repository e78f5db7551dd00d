namespace Zenvivia.Core.Local;

/// <summary>One line of a text diff: unchanged, added or removed.</summary>
public enum DiffLineKind { Context, Added, Removed }
