namespace Zenvivia.UI.Local;

/// One entry of the menus the local-work header's strip pickers pop
/// down. A null Choose marks a separator row — the folder list's
/// pinned/the rest divider.
public sealed record StripMenuEntry(
    string Title,
    Action? Choose = null,
    bool IsChecked = false,
    string? IconData = null)
{
    public const string SeparatorTitle = "\u2014";
    public static StripMenuEntry Separator { get; } = new(SeparatorTitle);

    /// <summary>
    /// Any entry without Choose is a separator, whatever its title or check state.
    /// </summary>
    public bool IsSeparator => Choose == null;
}
