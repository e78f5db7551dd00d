using Zenvivia.Core.Projects;

namespace Zenvivia.UI.Projects;

/// <summary>Confirm-a-destructive-act sheet. Captures what the confirm action needs (the chat, or the
/// next tab to switch to) so the dialog handler stays generic.</summary>
public abstract record WorkspaceSheet
{
    /// <summary>Stable key for this sheet, built from its kind and, where present, the chat's id.</summary>
    public string Id => this switch
    {
        RenameChat r => $"rename-chat:{r.Chat.Id}",
        DeleteChat d => $"delete-chat:{d.Chat.Id}",
        DeleteWorkspace => "delete-workspace",
        DiscardSettings => "discard-settings",
        _ => "",
    };

    /// <summary>
    /// Id embeds the chat's id, so sheets for different chats get distinct keys.
    /// </summary>
    public sealed record RenameChat(ProjectChat Chat) : WorkspaceSheet;
    public sealed record DeleteChat(ProjectChat Chat) : WorkspaceSheet;
    public sealed record DeleteWorkspace : WorkspaceSheet;
    /// <summary>
    /// Id is always "discard-settings" whatever Next holds, so sheets differing only in target tab
    /// share one key.
    /// </summary>
    public sealed record DiscardSettings(WorkspaceTab? Next) : WorkspaceSheet;
}
