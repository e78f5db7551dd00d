/*
 * Turns one tool action's id, kind, title and state into values a view can bind to. The kind picks
 * an icon, with a document icon for any unlisted kind, and the state is split into boolean flags.
 */
using Zenvivia.Core.Chat;
using Zenvivia.Core.ToolActions;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Chat;

/// <summary>The strings a host shows for one tool action.</summary>
public sealed record ActionSummary(string Id, ActionKind Kind, string Title)
{
    public bool IsCode { get; init; }
    public string Detail { get; init; }
    public ActionState State { get; init; }

    public bool HasDetail => !string.IsNullOrEmpty(Detail);

    public IconKind Icon => Kind switch
    {
        ActionKind.Read => IconKind.Eye,
        ActionKind.Edit => IconKind.Pencil,
        ActionKind.Command => IconKind.Terminal,
        ActionKind.Screen => IconKind.Screen,
        ActionKind.Search => IconKind.Search,
        ActionKind.Connector => IconKind.Plug,
        _ => IconKind.Document
    };

    public bool IsDone => State == ActionState.Done;
    public bool IsWaiting => State == ActionState.WaitingForApproval;
    /// <summary>
    /// Denied and canceled both count as refused, so a view can show them the same way.
    /// </summary>
    public bool IsRefused => State is ActionState.Denied or ActionState.Canceled;
    public bool IsRunning => State == ActionState.Running;
}
