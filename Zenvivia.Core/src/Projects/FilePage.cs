using System.Text.Json.Nodes;

namespace Zenvivia.Core.Projects;

/// <summary>
/// One page of a file's text — GET <c>/projects/{id}/file?path=</c>.
/// <see cref="NextOffset"/> is the cursor for the next page and null once the
/// whole file is read.
/// </summary>
public sealed record FilePage
{
    /// <summary>False for a binary file — <see cref="Text"/> is then empty.</summary>
    public bool IsText { get; init; } = true;

    public string Text { get; init; } = "";

    public int? TotalChars { get; init; }

    public int? Offset { get; init; }

    /// <summary>The offset to ask for the next page; null at end of file.</summary>
    public int? NextOffset { get; init; }

    public static FilePage FromJson(JsonNode? json)
    {
        // Null or any non-object answer, such as an array, is malformed.
        if (json is not JsonObject)
        {
            throw ApiException.Malformed();
        }
        return new()
        {
            IsText = Json.Bool(Json.At(json, "is_text")) ?? Json.Str(Json.At(json, "text")) is not null,
            Text = Json.Str(Json.At(json, "text")) ?? "",
            TotalChars = (int?)Json.Int(Json.At(json, "total_chars")),
            Offset = (int?)Json.Int(Json.At(json, "offset")),
            NextOffset = (int?)Json.Int(Json.At(json, "next_offset")),
        };
    }
}
