namespace Zenvivia.Core.Chat;

/// The kind of a chat model.
public enum ChatModelKind
{
    Chat,
    Image,
    Video,
    /// <summary>
    /// A kind of its own, separate from Video.
    /// </summary>
    VideoEditing,
}

/// A chat model selectable for the account.
public sealed record ChatModelOption(string Id, string? Name, ChatModelKind Kind, bool IsActive, long? Size = null, string? ThumbnailFileId = null);

/// The agent file upload contract.
public sealed record UploadedFile(string Id, string Name, string? Mime, long Size, string PreviewUrl);
