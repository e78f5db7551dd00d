namespace Zenvivia.Core.Chat;

/// <summary>
/// The answer to a pause: either a chosen model or a file.
/// </summary>
public abstract record PauseReply
{
    /// <summary>
    /// Private, so only types nested here can derive: Model and File.
    /// </summary>
    private PauseReply() { }

    public sealed record Model(string Id, string Label) : PauseReply;
    public sealed record File : PauseReply;
}
