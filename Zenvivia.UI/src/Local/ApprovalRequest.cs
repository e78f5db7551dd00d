namespace Zenvivia.UI.Local;

/// <summary>
/// A pending approval the ViewModel queues and the shell renders as an
/// <c>ApprovalCard</c>. The tool's arguments are flattened to the three fields
/// each card shows.
/// </summary>
public sealed record ApprovalRequest(
    string Id,
    string WorkspaceId,
    ApprovalKind Kind,
    string Intent,
    string Command,
    string Folder)
{
    /// <summary>The chat this approval belongs to.</summary>
    public string? ChatId { get; init; }

    /// <summary>The turn this approval belongs to.</summary>
    public string? TurnId { get; init; }

    /// <summary>The request's network access, if any.</summary>
    public NetworkAccess? Network { get; init; }

    /// <summary>
    /// Whether the "Allow always" button is offered for this approval; true unless
    /// set otherwise.
    /// </summary>
    public bool CanAllowAlways { get; init; } = true;
}
