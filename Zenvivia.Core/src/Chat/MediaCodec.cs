namespace Zenvivia.Core.Chat;

/// Why a visual could not be produced.
public enum MediaFailureClass
{
    /// The provider's safety filter rejected the result.
    Moderation,

    /// The model could not produce a result for this prompt.
    ModelRefused,

    /// The selected model or a requested tool cannot be called now.
    ModelUnavailable,

    /// The provider itself is out of capacity.
    ProviderOverloaded,

    /// The provider failed internally.
    ProviderInternal,

    /// A successful provider response the server could not read.
    ProviderUnreadable,

    /// The attached input came back corrupted.
    InputUnavailable,

    /// A provider error whose nature is unknown.
    StatusUnknown,

    /// The gateway's own request deadline.
    Timeout,

    /// The result link was lost or expired.
    Expired,

    /// A result that cannot be stored or turned into a file.
    ResultUnusable,

    /// The request itself was malformed.
    Malformed,

    /// The model cannot take the image input it was given.
    ImageInput,

    /// Anything unrecognized.
    Other,
}

/// Whether a visual is an image or a video.
public enum MediaKind
{
    Image,
    Video,
}

/// Which media pause a turn is waiting on.
public enum MediaPauseKind
{
    /// <summary>
    /// The turn waits for the user to pick a media model.
    /// </summary>
    MediaModelSelect,
    /// <summary>
    /// The turn waits for an input that the media request still needs.
    /// </summary>
    MediaInputRequest,
}

/// The generation record's fate.
public enum MediaStatus
{
    /// <summary>
    /// Pending until the record settles on Succeeded or Failed.
    /// </summary>
    Pending,
    Succeeded,
    Failed,
    /// <summary>
    /// Not on the wire: a poll that has not settled yet, which never overrides a known status.
    /// </summary>
    Unknown,
}
