namespace Zenvivia.UI.Transcriber;

/// Where the transcriber sits in its navigation. Each screen is its own subtype rather
/// than a string that can drift from the one already matched.
public abstract record TranscriberRoute
{
    /// The meeting list.
    public sealed record List : TranscriberRoute;

    /// A meeting note opened by its identifier.
    public sealed record OpenMeeting(string Id) : TranscriberRoute;

    /// The date-format editor. Carries nothing.
    public sealed record Calendar : TranscriberRoute;
}
