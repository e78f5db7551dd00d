using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Projects;

/// <summary>
/// An uploaded attachment, as the server stored it from <c>POST /files</c>: the id is what a message
/// or knowledge document refers to it by, the filename is the file's own.
/// </summary>
/// <param name="Id">The attachment's id.</param>
public sealed record UploadedFile(string Id, string Filename)
{
    /// <summary>JSON decoding: null for a body without the id.</summary>
    public static UploadedFile? FromJson(JsonNode? json) =>
        JsonReading.NonBlank(Json.At(json, "id")) is { } id
            ? new(id, Json.Str(Json.At(json, "filename")) ?? "")
            : null;
}
