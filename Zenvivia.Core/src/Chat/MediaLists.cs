namespace Zenvivia.Core.Chat;

internal static class MediaLists
{
    /// New content supersedes an earlier pending feed for the same file or
    /// prediction. Failed media replaces its preview; `Id` keeps a file
    /// opener's confirmation stable across that replacement.
    public static void Merge(this List<MediaArtifact> media, MediaArtifact artifact)
    {
        // An entry matches on any shared key. Only the first match is updated.
        var keys = artifact.Keys.ToHashSet(StringComparer.Ordinal);
        var index = media.FindIndex(known => known.Keys.Any(keys.Contains));
        if (index < 0)
        {
            media.Add(artifact);
            return;
        }

        var known = media[index];
        // A non-terminal poll never regresses an entry whose status is already known.
        if (artifact.Status == MediaStatus.Unknown && known.Status != MediaStatus.Unknown) return;
        var failed = artifact.Status == MediaStatus.Failed;
        // Missing fields inherit from the known entry. Failure drops the old url, and a non-failed
        // update clears a stale failure class.
        media[index] = artifact with
            {
            FileId = artifact.FileId ?? known.FileId,
            Url = artifact.Url ?? (failed ? null : known.Url),
            ContentType = artifact.ContentType ?? known.ContentType,
            ModelId = artifact.ModelId ?? known.ModelId,
            PredictionId = artifact.PredictionId ?? known.PredictionId,
            FailureClass = artifact.FailureClass ?? (failed ? known.FailureClass : null),
            ShownId = known.Id,
            };
    }
}
