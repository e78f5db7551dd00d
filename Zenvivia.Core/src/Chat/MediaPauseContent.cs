/*
 * Reads a media pause's JSON payload into typed values for a picker: media kind, model choices,
 * the needed input, a label, file candidates and an optional skip answer. Both list readers drop
 * blank ids and keep only the first entry for each id. Absent fields give null or an empty list.
 */
namespace Zenvivia.Core.Chat;

public static class MediaPauseContent
{
    /// <summary>
    /// Anything other than "video", including a missing field, reads as Image.
    /// </summary>
    public static MediaKind MediaType(this MediaPause pause) =>
        Json.Str(Json.At(pause.Payload, "media_type")) == "video" ? MediaKind.Video : MediaKind.Image;

    public static IReadOnlyList<MediaModelChoice> Models(this MediaPause pause)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var rows = new List<MediaModelChoice>();
        foreach (var item in Json.Arr(Json.At(pause.Payload, "models")))
        {
            var id = JsonReading.NonBlank(Json.At(item, "id"));
            // A repeated id keeps the first entry's label and kind; a missing label shows the id
            // instead.
            if (id is null || !seen.Add(id)) continue;
            rows.Add(new MediaModelChoice(id, JsonReading.NonBlank(Json.At(item, "label")) ?? id)
            {
                Kind = Json.Str(Json.At(item, "kind")) ?? "",
            });
        }
        return rows;
    }

    public static string? Need(this MediaPause pause) => JsonReading.NonBlank(Json.At(pause.Payload, "need"));
    public static string? Label(this MediaPause pause) => JsonReading.NonBlank(Json.At(pause.Payload, "label"));

    public static IReadOnlyList<MediaInputCandidate> Candidates(this MediaPause pause)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var rows = new List<MediaInputCandidate>();
        foreach (var item in Json.Arr(Json.At(pause.Payload, "candidates")))
        {
            var id = JsonReading.NonBlank(Json.At(item, "file_id"));
            // Ids that could not sit in one path segment are skipped by the same test
            // MediaArtifact applies to file ids.
            if (id is not null && MediaArtifact.IsSafeFileId(id) && seen.Add(id))
                rows.Add(new MediaInputCandidate(id, JsonReading.NonBlank(Json.At(item, "label"))));
        }
        return rows;
    }

    /// The service exposes permission solely via this non-empty answer.
    public static string? SkipAnswer(this MediaPause pause) =>
        Json.Bool(Json.At(pause.Payload, "allow_skip")) == true
            ? JsonReading.NonBlank(Json.At(pause.Payload, "skip_answer")) : null;
}
