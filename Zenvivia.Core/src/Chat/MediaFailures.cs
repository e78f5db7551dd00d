namespace Zenvivia.Core.Chat;

/// Extension methods over a media failure: whether trying again makes
/// sense.
public static class MediaFailures
{
    /// Whether trying again makes sense. Neither malformed requests nor
    /// missing capabilities respond to it: both say nothing that
    /// changing would not produce again.
    public static bool AllowsRetry(this MediaFailureClass failure) => failure
        is not (MediaFailureClass.Malformed or MediaFailureClass.ImageInput);
}
