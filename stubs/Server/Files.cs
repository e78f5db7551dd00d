// Part of the stand-in for the AI-assistant backend (a stand-in, not the real server): uploaded files,
// one store shared by every area that uploads, reads or deletes them.
using System.Text;
using System.Text.Json.Nodes;

namespace Zenvivia.StubServer;

/// <summary>An uploaded file. <see cref="Error"/> is set when processing found no text in it.</summary>
public sealed record StoredFile(string Id, string Name, string ContentType, byte[] Data, long CreatedAt, string? Error)
{
    public string Text => Encoding.UTF8.GetString(Data);
}

public sealed partial class StubState
{
    public Dictionary<string, StoredFile> Files { get; } = [];
}

public static class FilesEndpoints
{
    public static void Map(WebApplication app, StubState state)
    {
        // Processing reads the text out of the file, so a file with none gets a processing error;
        // `process=false` stores the file as it is.
        app.MapPost("/api/v1/files/", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType || (await request.ReadFormAsync()).Files["file"] is not { } upload)
                return Results.Json(new JsonObject { ["detail"] = "Файл не передан." }, statusCode: 422);
            using var data = new MemoryStream();
            await upload.CopyToAsync(data);
            var bytes = data.ToArray();
            var error = request.Query["process"] != "false" && string.IsNullOrWhiteSpace(Encoding.UTF8.GetString(bytes))
                ? $"Не удалось извлечь текст из файла «{upload.FileName}»" : null;
            var file = new StoredFile(StubState.NewId(), upload.FileName, upload.ContentType ?? "application/octet-stream", bytes,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds(), error);
            lock (state.Gate) state.Files[file.Id] = file;
            var json = Json(file);
            if (error is not null) json["error"] = error;
            return Results.Json(json);
        });

        app.MapGet("/api/v1/files/", () =>
        {
            lock (state.Gate) return Results.Json(new JsonArray([.. state.Files.Values.Select(file => (JsonNode)Json(file))]));
        });
        app.MapGet("/api/v1/files/{id}/content", (string id) => Content(state, id));
        app.MapGet("/api/v1/files/{id}/content/{name}", (string id) => Content(state, id));
        app.MapGet("/api/v1/files/{id}/thumbnail", (string id) => Content(state, id));
        app.MapDelete("/api/v1/files/{id}", (string id) =>
        {
            lock (state.Gate)
                return state.Files.Remove(id) ? Results.Json(new JsonObject { ["success"] = true }) : NotFound();
        });
    }

    public static JsonObject Json(StoredFile file) => new()
    {
        ["id"] = file.Id,
        ["filename"] = file.Name,
        ["meta"] = new JsonObject { ["name"] = file.Name, ["size"] = file.Data.Length, ["content_type"] = file.ContentType },
        ["created_at"] = file.CreatedAt,
    };

    private static IResult Content(StubState state, string id)
    {
        lock (state.Gate)
            return state.Files.TryGetValue(id, out var file) ? Results.Bytes(file.Data, file.ContentType) : NotFound();
    }

    private static IResult NotFound() => Results.Json(new JsonObject { ["detail"] = "Файл не найден." }, statusCode: 404);
}
