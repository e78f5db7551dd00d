/*
 * Models each sheet a project screen can open as a record variant, each mapped to a string key
 * through Id.
 */
using Zenvivia.Core.Projects;

namespace Zenvivia.UI.Projects;

public abstract record ProjectSheet
{
    /// <summary>
    /// Per-item variants append their target's Id, so a DeleteChat whose conversation Id is 7 gives
    /// "delete-chat:7"; a null File or Conversation fails the property pattern and yields the empty
    /// string.
    /// </summary>
    public string Id => this switch
    {
        Instructions => "instructions",
        DeleteFile { File.Id: var id } => $"delete-file:{id}",
        RenameChat { Conversation.Id: var id } => $"rename-chat:{id}",
        DeleteChat { Conversation.Id: var id } => $"delete-chat:{id}",
        DeleteProject => "delete-project",
        Share => "share",
        NewChat => "new-chat",
        _ => "",
    };

    public sealed record Instructions : ProjectSheet;

    public sealed record DeleteFile(ProjectFile File) : ProjectSheet;

    public sealed record RenameChat(Conversation Conversation) : ProjectSheet;

    public sealed record DeleteChat(Conversation Conversation) : ProjectSheet;

    public sealed record DeleteProject : ProjectSheet;

    /// <summary>
    /// Id ignores Model, so every Share sheet gets the same key.
    /// </summary>
    public sealed record Share(ShareModel Model) : ProjectSheet;

    public sealed record NewChat : ProjectSheet;
}
