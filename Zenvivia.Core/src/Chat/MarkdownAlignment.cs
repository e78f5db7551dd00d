namespace Zenvivia.Core.Chat;

/// One column's alignment from a table's delimiter row.
public enum MarkdownAlignment
{
    /// <summary>
    /// Leading and Trailing rather than left and right, so alignment follows text direction.
    /// </summary>
    Leading,
    Center,
    Trailing,
}
