using Zenvivia.UI.Design;

namespace Zenvivia.UI.Shell;

/// <summary>
/// A primary destination in the icon rail — the top-level navigation of
/// the application. Whichever rail item is selected determines what the
/// sidebar shows.
/// </summary>
public sealed record RailItem(
    string Id,
    string Title,
    IconKind Icon,
    bool IsSelected = false);
