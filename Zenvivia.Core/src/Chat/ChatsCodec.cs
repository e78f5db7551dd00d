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

// ChatModelOption and UploadedFile stood here a second time; the fuller copies in ChatModelOption.cs and
// UploadedFile.cs are built.
