namespace Zenvivia.UI.Local;

/// <summary>
/// What Zenvivia is currently acting on for a chat, as read by the response
/// banner.
/// </summary>
public sealed record RunningAction(
    string Id,
    string Action,
    string Summary,
    string WorkspaceId,
    RunningPhase Phase)
{
    /// <summary>
    /// Null unless set at creation; init-only, so change via a with-expression.
    /// </summary>
    public string? ChatId { get; init; }
    public string? TurnId { get; init; }
}
