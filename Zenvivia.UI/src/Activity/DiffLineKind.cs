namespace Zenvivia.UI.Activity;

/// <summary>What a line of a file change is: added, removed, or unchanged context.</summary>
public enum DiffLineKind
{
    Added,
    Removed,
    Context,
}
