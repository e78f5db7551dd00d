using Zenvivia.Core;
using Zenvivia.Core.Chat;
using Zenvivia.UI.Chat;

namespace Zenvivia.UI.App
{
    /// <summary>The bridge the chat detail gives the message view: generated content, a
    /// video's live status, and the retry that re-runs the model that failed.</summary>
    internal sealed record MediaBridge(
        System.Func<string, string, MediaContent> Content,
        System.Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<MediaArtifact>> VideoStatus)
    {
        public System.Func<string, string, MediaCommand>? Retry { get; init; }

        /// <summary>
        /// The message id is bound here, and Retry is read only when that message's retry runs; if
        /// Retry is unset, the message gets null instead of a command.
        /// </summary>
        public MediaLinks Links(string messageId) =>
            new(Content, VideoStatus, failedModelId => Retry?.Invoke(messageId, failedModelId));
    }

    /// <summary>The media hooks of a single message: its content, a video's live status,
    /// and the retry bound to that message.</summary>
    internal sealed record MediaLinks(
        System.Func<string, string, MediaContent> Content,
        System.Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<MediaArtifact>> VideoStatus,
        System.Func<string, MediaCommand?> Retry);

    /// <summary>The stack the chat feature runs on: the library/conversation services a page
    /// needs and the media gallery. <see cref="Over"/> wires the real ones onto the signed-in
    /// client seam.</summary>
    public sealed record ChatStack(
        ChatLibraryServices Library,
        IChatsService Chats,
        ITurnService Turns,
        IFilesService Files,
        IMediaService Media)
    {
        /// <summary>
        /// Fetches go through the Files service without a cancellation token. A `with` copy reuses
        /// this same gallery, even if it swaps Files.
        /// </summary>
        public MediaLibrary MediaLibrary { get; } = new(fileId => Files.ContentAsync(fileId, default), 24);

        /// <summary>
        /// Every service shares the one signed-in client.
        /// </summary>
        public static ChatStack Over(ApiClient api) => new(
            ChatLibraryServices.Over(api),
            new ChatsService(api),
            new TurnService(api),
            new FilesService(api),
            new MediaService(api));
    }
}
