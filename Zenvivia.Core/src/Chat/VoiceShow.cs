using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>
/// What a "show" directive means: a model decides, from what it was
/// asked about, what the listener should see, and the app materializes
/// it in the conversation thread. The model never composes markup.
/// </summary>
internal enum VoiceShowKind
{
    Site,   // a web page
    Image,  // an image from a URL or a local path
    Video,  // a video from a URL or a local path
    App,    // an app window, found by path
    Document, // markdown, presented as text
    Chart,  // a plotted series
    Table,  // rows of text
    Close,  // dismiss the current card
}

internal sealed record VoiceShow(
    VoiceShowKind Kind,
    string? Title,
    JsonContent Body)
{
    public static VoiceShow? Parse(string text)
    {
        if (!VoiceJson.TryParse(text, out var node) || !JsonReading.IsObject(node))
        {
            return null;
        }

        // A missing or unknown kind rejects the whole directive; there is no default card.
        if (RawValues.Parse<VoiceShowKind>(Json.Str(Json.At(node, "kind"))) is not { } kind)
        {
            return null;
        }

        // Each kind is checked only for what its presenter needs; Close needs nothing, and other
        // fields pass through untouched in Body.
        bool usable = kind switch
        {
            VoiceShowKind.Close => true,
            VoiceShowKind.Site =>
                Json.Str(Json.At(node, "url")) is { } site && IsWebAddress(site),
            VoiceShowKind.Image or VoiceShowKind.Video =>
                Json.Str(Json.At(node, "url")) is { } media
                && (IsWebAddress(media) || IsLocalPath(media)),
            VoiceShowKind.App =>
                Json.Str(Json.At(node, "path")) is { } path && IsLocalPath(path),
            VoiceShowKind.Chart =>
                Json.Arr(Json.At(node, "series")).Any(series =>
                    Json.Arr(Json.At(series, "points")).Any(IsPoint)),
            VoiceShowKind.Table =>
                Json.Arr(Json.At(node, "columns")).Count > 0
                && Json.IsArray(Json.At(node, "rows")),
            VoiceShowKind.Document =>
                !string.IsNullOrWhiteSpace(Json.Str(Json.At(node, "markdown"))),
            _ => false
        };

        // Title is optional and may be null.
        return usable ? new VoiceShow(kind, Json.Str(Json.At(node, "title")), new JsonContent(node)) : null;
    }

    /// <summary>Numeric [x, y] pairs only: a string coordinate would
    /// parse as success and then plot nothing, or fail half the series
    /// away, in the presenter.</summary>
    private static bool IsPoint(JsonNode? point)
    {
        var components = Json.Arr(point);
        // Exactly two numeric components, so [x] or [x, y, z] are refused.
        return components is { Count: 2 }
            && components.All(component => VoiceAction.Num(component.GetValueKind()) is not null);
    }

    private static bool IsWebAddress(string text)
        => text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
           || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    // "/About" and "//host/media.mp4" both begin with a slash; Uri
    // resolution treats the second as a host-relative network reference,
    // so validation says no exactly where application resolution does.
    private static bool IsLocalPath(string text)
        => text.StartsWith('/') && !text.StartsWith("//", StringComparison.Ordinal);
}
