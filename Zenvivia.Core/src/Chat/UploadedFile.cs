using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>A file a person uploaded for use in chats.</summary>
public sealed record UploadedFile(string Id, string Name)
{
    /// <summary>The content type the upload declared, when any.</summary>
    public string? ContentType { get; init; }

    /// <summary>The uploaded size in bytes, when reported.</summary>
    public long? Size { get; init; }

    /// <summary>The id of the file's thumbnail, when any.</summary>
    public string? ThumbnailFileId { get; init; }

    internal static UploadedFile? FromJson(JsonNode? json)
    {
        var id = JsonReading.NonBlank(Json.At(json, "id"));

        if (id is null)
        {
            return null;
        }

        // Content type, size and thumbnail are read from the nested "meta" object, not the top
        // level.
        var meta = Json.At(json, "meta");

        // The name is taken in order from the top-level filename, then meta.name, then the id
        // itself.
        return new(id, JsonReading.NonBlank(Json.At(json, "filename")) ?? JsonReading.NonBlank(Json.At(meta, "name")) ?? id)
        {
            ContentType = JsonReading.NonBlank(Json.At(meta, "content_type")),
            Size = Json.Int(Json.At(meta, "size")),
            ThumbnailFileId = JsonReading.NonBlank(Json.At(meta, "thumbnail_file_id")),
        };
    }
}
