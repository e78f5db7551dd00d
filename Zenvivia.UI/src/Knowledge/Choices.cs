using System;

namespace Zenvivia.UI.Knowledge;

/// <summary>One item of a Knowledge context menu; a Run of null draws a separator.</summary>
/// <param name="Title">What the item says, or nothing for a separator.</param>
/// <param name="Run">What choosing the item does; null draws a separator.</param>
/// <param name="IsDestructive">Whether choosing the item is destructive.</param>
public sealed record KnowledgeMenuItem(string Title, Action? Run, bool IsDestructive = false)
{
    /// <summary>
    /// Shared instance with an empty title and no action.
    /// </summary>
    public static KnowledgeMenuItem Separator { get; } = new("", null);

    /// <summary>
    /// Only Run decides this, so any item with a null Run draws as a separator whatever its title.
    /// </summary>
    public bool IsSeparator => Run is null;
}

/// <summary>One choice of a Knowledge selection.</summary>
/// <param name="Value">What the choice stands for.</param>
/// <param name="Title">What the choice says.</param>
public sealed record SelectOption(object? Value, string Title);
