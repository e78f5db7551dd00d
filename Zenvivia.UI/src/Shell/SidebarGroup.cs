namespace Zenvivia.UI.Shell;

/// <summary>
/// A titled run of sidebar entries, like the projects the boards belong to.
/// </summary>
public sealed record SidebarGroup(
    string Title,
    IReadOnlyList<SidebarEntry> Items)
{
}
