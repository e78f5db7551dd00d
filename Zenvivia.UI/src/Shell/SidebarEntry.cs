using Zenvivia.UI.Design;

namespace Zenvivia.UI.Shell;

/// <summary>
/// One row of the sidebar's list — a project, a session, or a chat,
/// whichever the current rail destination makes of the row.
/// </summary>
public sealed record SidebarEntry(string Id, string Title)
{
    /// <summary>
    /// Init-only, so set in an initializer or a with expression; like the positional members, these
    /// properties take part in the record's value equality.
    /// </summary>
    public string? Subtitle { get; init; }

    public IconKind Icon { get; init; }

    /// <summary>
    /// The agent's avatar image, if any.
    /// </summary>
    public string? Avatar { get; init; }

    /// <summary>Whether this row is a conversation.</summary>
    public bool IsChat { get; init; }

    /// <summary>Whether the row stands for an agent.</summary>
    public bool IsAgent { get; init; }
    
    /// <summary>Indicates whether the item is selected.</summary>
    public bool IsSelected { get; init; }

    /// <summary>
    /// Whether a session among the row's sessions is running right now.
    /// </summary>
    public bool IsRunning { get; init; }

    /// <summary>
    /// Whether the row is pinned.
    /// </summary>
    public bool IsPinned { get; init; }

    /// <summary>
    /// Whether the agent behind the row is online.
    /// </summary>
    public bool IsOnline { get; init; }

    /// <summary>
    /// Null and empty both count as no subtitle.
    /// </summary>
    public bool HasSubtitle => !string.IsNullOrEmpty(Subtitle);

    public bool HasIcon => Icon is not IconKind.None;

    /// <summary>
    /// Null and empty both count as no avatar.
    /// </summary>
    public bool HasAvatar => !string.IsNullOrEmpty(Avatar);
}
