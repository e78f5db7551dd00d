/*
 * An immutable record of the routing choices for one send: a model name plus optional project,
 * agent, workspace, screen and shell ids, two feature flags and a screen-off mark, each set only
 * at creation.
 */
namespace Zenvivia.Core.Chat;

/// <summary>
/// Per-send routing context. <paramref name="Model"/> defaults to "auto".
/// </summary>
public sealed record SendContext(string Model = "auto")
{
    public string? ProjectId { get; init; }
    public string? AgentId { get; init; }
    public string? WorkspaceId { get; init; }
    public bool IsMaskingEnabled { get; init; }
    public bool IsWebSearchEnabled { get; init; }
    public string? ScreenDeviceId { get; init; }
    public ScreenOffMark? ScreenOff { get; init; }
    public string? ShellDeviceId { get; init; }
    public string? ShellFolderId { get; init; }
}
