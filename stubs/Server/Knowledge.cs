// Part of the stand-in for the AI-assistant backend (a stand-in, not the real server): knowledge bases, uploaded files, RAG collections, their documents, search and folder access.
using System.Text;
using System.Text.Json.Nodes;

namespace Zenvivia.StubServer;

/// <summary>
/// Knowledge bases over uploaded files (<c>/api/v1/knowledge/*</c>, <c>/api/v1/files/*</c>) and the RAG
/// collection tree of each contour (<c>/api/v1/rag/*</c>). A file's text is what it holds read as UTF-8;
/// search is a plain case-insensitive match of the query's words over names and that text.
/// </summary>
public static class KnowledgeEndpoints
{
    private sealed class Base
    {
        public required string Id { get; init; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public List<string> FileIds { get; } = [];
        public long CreatedAt { get; init; }
    }

    private sealed class Collection
    {
        public required string Id { get; init; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Scope { get; init; } = "personal";
        public string? TeamId { get; init; }
        public string? ParentId { get; set; }
        public string Kind { get; init; } = "user_knowledge";
        public string OwnerId { get; init; } = "";
        /// <summary>Grants keyed by "subject_type:subject_id".</summary>
        public Dictionary<string, JsonObject> Grants { get; } = [];
    }

    private sealed record Document(string Id, string CollectionId, StoredFile File);

    private sealed class Store(Dictionary<string, StoredFile> files)
    {
        public Dictionary<string, StoredFile> Files { get; } = files;
        public Dictionary<string, Base> Bases { get; } = [];
        public Dictionary<string, Collection> Collections { get; } = [];
        public Dictionary<string, Document> Documents { get; } = [];
        public JsonArray Users { get; set; } = [];
        public JsonArray Companies { get; set; } = [];
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static IResult Problem(int status, string detail) => Results.Json(new { detail }, statusCode: status);

    public static void Map(WebApplication app, StubState state)
    {
        var store = Seed(state);

        // ---- knowledge bases ----

        app.MapGet("/api/v1/knowledge/", () =>
        {
            lock (state.Gate)
                return Results.Json(new JsonArray([.. store.Bases.Values.OrderBy(b => b.CreatedAt).Select(b => (JsonNode)BaseJson(b))]));
        });

        app.MapPost("/api/v1/knowledge/create", async (HttpRequest request) =>
        {
            var body = await Body(request);
            var name = body?["name"]?.GetValue<string>()?.Trim() ?? "";
            if (name.Length == 0) return Problem(400, "Укажите название базы знаний");
            lock (state.Gate)
            {
                var created = new Base { Id = StubState.NewId(), Name = name, Description = body?["description"]?.GetValue<string>() ?? "", CreatedAt = Now() };
                store.Bases[created.Id] = created;
                return Results.Json(BaseJson(created));
            }
        });

        app.MapGet("/api/v1/knowledge/{id}", (string id) =>
        {
            lock (state.Gate)
                return store.Bases.TryGetValue(id, out var found) ? Results.Json(Details(store, found)) : Problem(404, "База знаний не найдена");
        });

        app.MapDelete("/api/v1/knowledge/{id}/delete", (string id) =>
        {
            lock (state.Gate)
                return store.Bases.Remove(id) ? Results.Json(true) : Problem(404, "База знаний не найдена");
        });

        app.MapPost("/api/v1/knowledge/{id}/file/add", async (string id, HttpRequest request) =>
        {
            var fileId = (await Body(request))?["file_id"]?.GetValue<string>() ?? "";
            lock (state.Gate)
            {
                if (!store.Bases.TryGetValue(id, out var found)) return Problem(404, "База знаний не найдена");
                if (!state.Files.TryGetValue(fileId, out var file)) return Problem(404, "Файл не найден");
                if (file.Error is not null) return Problem(400, file.Error);
                if (found.FileIds.Contains(fileId)) return Problem(400, "Файл уже есть в базе знаний");
                found.FileIds.Add(fileId);
                return Results.Json(Details(store, found));
            }
        });

        app.MapPost("/api/v1/knowledge/{id}/file/remove", async (string id, HttpRequest request) =>
        {
            var fileId = (await Body(request))?["file_id"]?.GetValue<string>() ?? "";
            lock (state.Gate)
            {
                if (!store.Bases.TryGetValue(id, out var found)) return Problem(404, "База знаний не найдена");
                if (!found.FileIds.Remove(fileId)) return Problem(404, "Файла нет в базе знаний");
                return Results.Json(Details(store, found));
            }
        });

        // ---- RAG collections ----

        foreach (var contour in new[] { "personal", "organization" })
            app.MapGet("/api/v1/rag/collections/" + contour, () =>
            {
                lock (state.Gate)
                    return Results.Json(new JsonArray([.. store.Collections.Values.Where(c => c.Scope == contour).Select(c => (JsonNode)CollectionJson(store, c))]));
            });

        app.MapPost("/api/v1/rag/collections", async (HttpRequest request, HttpContext context) =>
        {
            var body = await Body(request);
            var name = body?["name"]?.GetValue<string>()?.Trim() ?? "";
            if (name.Length == 0) return Problem(400, "Укажите название папки");
            var parentId = Blank(body?["parent_id"]);
            var scope = Blank(body?["scope"]) ?? "personal";
            lock (state.Gate)
            {
                if (parentId is not null)
                {
                    if (!store.Collections.TryGetValue(parentId, out var parent)) return Problem(404, "Родительская папка не найдена");
                    scope = parent.Scope;
                }
                var created = new Collection
                {
                    Id = StubState.NewId(), Name = name, Description = body?["description"]?.GetValue<string>() ?? "",
                    Scope = scope, TeamId = Blank(body?["team_id"]), ParentId = parentId, OwnerId = AuthEndpoints.UserOf(context) ?? "",
                };
                store.Collections[created.Id] = created;
                return Results.Json(CollectionJson(store, created));
            }
        });

        app.MapPatch("/api/v1/rag/collections/{id}", async (string id, HttpRequest request) =>
        {
            var body = await Body(request);
            lock (state.Gate)
            {
                if (!store.Collections.TryGetValue(id, out var found)) return Problem(404, "Папка не найдена");
                if (body?["name"] is { } name)
                {
                    var text = name.GetValue<string>().Trim();
                    if (text.Length == 0) return Problem(400, "Укажите название папки");
                    found.Name = text;
                }
                if (body?["description"] is { } description) found.Description = description.GetValue<string>();
                return Results.Json(CollectionJson(store, found));
            }
        });

        app.MapPatch("/api/v1/rag/collections/{id}/move", async (string id, HttpRequest request) =>
        {
            var parentId = Blank((await Body(request))?["new_parent_id"]);
            lock (state.Gate)
            {
                if (!store.Collections.TryGetValue(id, out var found)) return Problem(404, "Папка не найдена");
                if (parentId is not null)
                {
                    if (!store.Collections.TryGetValue(parentId, out var parent)) return Problem(404, "Папка назначения не найдена");
                    if (parent.Scope != found.Scope) return Problem(400, "Нельзя перенести папку в другой контур");
                    // A folder cannot go inside itself or its own descendants.
                    for (var at = parent; at is not null; at = at.ParentId is { } up ? store.Collections.GetValueOrDefault(up) : null)
                        if (at.Id == found.Id) return Problem(400, "Нельзя перенести папку внутрь неё самой");
                }
                found.ParentId = parentId;
                return Results.Json(CollectionJson(store, found));
            }
        });

        app.MapDelete("/api/v1/rag/collections/{id}", (string id) =>
        {
            lock (state.Gate)
            {
                if (!store.Collections.ContainsKey(id)) return Problem(404, "Папка не найдена");
                // The folder goes with everything below it and their documents.
                var gone = new HashSet<string> { id };
                for (var grew = true; grew;)
                {
                    grew = false;
                    foreach (var child in store.Collections.Values)
                        if (child.ParentId is { } parent && gone.Contains(parent) && gone.Add(child.Id)) grew = true;
                }
                foreach (var each in gone) store.Collections.Remove(each);
                foreach (var doc in store.Documents.Values.Where(d => gone.Contains(d.CollectionId)).ToList()) store.Documents.Remove(doc.Id);
                return Results.Json(new { success = true });
            }
        });

        app.MapGet("/api/v1/rag/collections/{id}/documents", (string id) =>
        {
            lock (state.Gate)
            {
                if (!store.Collections.ContainsKey(id)) return Problem(404, "Папка не найдена");
                return Results.Json(new JsonArray([.. store.Documents.Values.Where(d => d.CollectionId == id).Select(d => (JsonNode)DocumentJson(d))]));
            }
        });

        app.MapPost("/api/v1/rag/collections/{id}/documents", async (string id, HttpRequest request) =>
        {
            var upload = await Upload(request);
            if (upload is null) return Problem(400, "Нет файла в запросе");
            var (name, type, data) = upload.Value;
            lock (state.Gate)
            {
                if (!store.Collections.ContainsKey(id)) return Problem(404, "Папка не найдена");
                var doc = new Document(StubState.NewId(), id, new StoredFile(StubState.NewId(), name, type, data, Now(), null));
                store.Documents[doc.Id] = doc;
                return Results.Json(new { document_id = doc.Id, collection_id = id });
            }
        });

        app.MapDelete("/api/v1/rag/collections/{id}/documents/{documentId}", (string id, string documentId) =>
        {
            lock (state.Gate)
            {
                if (!store.Documents.TryGetValue(documentId, out var doc) || doc.CollectionId != id) return Problem(404, "Документ не найден");
                store.Documents.Remove(documentId);
                return Results.Json(new { success = true });
            }
        });

        app.MapPost("/api/v1/rag/search", async (HttpRequest request) =>
        {
            var body = await Body(request);
            var words = (body?["query"]?.GetValue<string>() ?? "").ToLowerInvariant()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var within = (body?["collection_ids"]?.AsArray() ?? []).Select(node => node?.GetValue<string>()).OfType<string>().ToHashSet();
            var limit = body?["k"]?.GetValue<int>() ?? 50;
            bool Matches(string text) => words.Length > 0 && words.All(word => text.Contains(word, StringComparison.OrdinalIgnoreCase));
            lock (state.Gate)
            {
                var hits = store.Documents.Values
                    .Where(doc => within.Contains(doc.CollectionId) && (Matches(doc.File.Name) || Matches(doc.File.Text)))
                    .Select(doc => (JsonNode)new JsonObject { ["document_id"] = doc.Id, ["collection_id"] = doc.CollectionId })
                    .Concat(store.Collections.Values
                        .Where(c => within.Contains(c.Id) && Matches(c.Name + " " + c.Description))
                        .Select(c => (JsonNode)new JsonObject { ["document_id"] = null, ["collection_id"] = c.Id }))
                    .Take(limit);
                return Results.Json(new JsonArray([.. hits]));
            }
        });

        // ---- folder access ----

        app.MapGet("/api/v1/rag/collections/{id}/access", (string id) =>
        {
            lock (state.Gate)
                return store.Collections.TryGetValue(id, out var found) ? Results.Json(AccessJson(state, found)) : Problem(404, "Папка не найдена");
        });

        app.MapGet("/api/v1/rag/collections/{id}/access/candidates", (string id) =>
        {
            lock (state.Gate)
                return store.Collections.ContainsKey(id)
                    ? Results.Json(new JsonObject { ["users"] = store.Users.DeepClone(), ["companies"] = store.Companies.DeepClone() })
                    : Problem(404, "Папка не найдена");
        });

        app.MapPut("/api/v1/rag/collections/{id}/access", async (string id, HttpRequest request) =>
        {
            var change = await Body(request);
            lock (state.Gate)
                return Grant(state, store, id, [change]);
        });

        app.MapPut("/api/v1/rag/collections/{id}/access/batch", async (string id, HttpRequest request) =>
        {
            var changes = (await Body(request))?["changes"]?.AsArray() ?? [];
            if (changes.Count > 500) return Problem(400, "Не больше 500 изменений за раз");
            lock (state.Gate)
                return Grant(state, store, id, [.. changes]);
        });

        app.MapDelete("/api/v1/rag/collections/{id}/access/{subjectType}/{subjectId}", (string id, string subjectType, string subjectId) =>
        {
            lock (state.Gate)
            {
                if (!store.Collections.TryGetValue(id, out var found)) return Problem(404, "Папка не найдена");
                if (!found.Grants.Remove(subjectType + ":" + subjectId)) return Problem(404, "Доступ не найден");
                return Results.Json(AccessJson(state, found));
            }
        });
    }

    private static IResult Grant(StubState state, Store store, string id, IReadOnlyList<JsonNode?> changes)
    {
        if (!store.Collections.TryGetValue(id, out var found)) return Problem(404, "Папка не найдена");
        foreach (var change in changes)
        {
            var type = change?["subject_type"]?.GetValue<string>();
            var subject = change?["subject_id"]?.GetValue<string>() ?? "";
            var level = change?["level"]?.GetValue<string>();
            if (type is not ("user" or "company") || level is not ("reader" or "editor"))
                return Problem(400, "Такой доступ выдать нельзя");
            var label = (type == "user" ? store.Users : store.Companies)
                .FirstOrDefault(candidate => candidate?["id"]?.GetValue<string>() == subject)?["name"]?.GetValue<string>();
            if (label is null) return Problem(404, "Получатель не найден");
            found.Grants[type + ":" + subject] = new JsonObject
            {
                ["subject_type"] = type, ["subject_id"] = subject, ["label"] = label, ["level"] = level, ["granted_at"] = Now(),
            };
        }
        return Results.Json(AccessJson(state, found));
    }

    private static Store Seed(StubState state)
    {
        var store = new Store(state.Files);
        var data = state.Data["knowledge"];
        store.Users = data?["users"]?.DeepClone().AsArray() ?? [];
        store.Companies = data?["companies"]?.DeepClone().AsArray() ?? [];
        var owner = state.User["id"]?.GetValue<string>() ?? "";
        foreach (var seeded in data?["collections"]?.AsArray() ?? [])
        {
            var collection = new Collection
            {
                Id = seeded!["id"]!.GetValue<string>(), Name = seeded["name"]?.GetValue<string>() ?? "",
                Description = seeded["description"]?.GetValue<string>() ?? "", Scope = seeded["scope"]?.GetValue<string>() ?? "personal",
                ParentId = seeded["parent_id"]?.GetValue<string>(), Kind = seeded["kind"]?.GetValue<string>() ?? "user_knowledge", OwnerId = owner,
            };
            store.Collections[collection.Id] = collection;
        }
        return store;
    }

    private static async Task<JsonNode?> Body(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static async Task<(string Name, string Type, byte[] Data)?> Upload(HttpRequest request)
    {
        if (!request.HasFormContentType) return null;
        var form = await request.ReadFormAsync();
        if (form.Files["file"] is not { } file) return null;
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        return (file.FileName, file.ContentType ?? "application/octet-stream", buffer.ToArray());
    }

    private static string? Blank(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) && text.Trim().Length > 0 ? text : null;

    private static JsonObject BaseJson(Base item) => new()
    {
        ["id"] = item.Id,
        ["name"] = item.Name,
        ["description"] = item.Description,
        ["data"] = new JsonObject { ["file_ids"] = new JsonArray([.. item.FileIds.Select(id => (JsonNode)id)]) },
        ["created_at"] = item.CreatedAt,
        ["updated_at"] = item.CreatedAt,
    };

    private static JsonObject Details(Store store, Base item)
    {
        var json = BaseJson(item);
        json["files"] = new JsonArray([.. item.FileIds.Select(id => store.Files.GetValueOrDefault(id)).OfType<StoredFile>().Select(file => (JsonNode)FilesEndpoints.Json(file))]);
        return json;
    }

    private static JsonObject CollectionJson(Store store, Collection item)
    {
        var path = new List<string>();
        for (var at = item; at is not null; at = at.ParentId is { } up ? store.Collections.GetValueOrDefault(up) : null)
            path.Insert(0, at.Id);
        return new JsonObject
        {
            ["id"] = item.Id,
            ["name"] = item.Name,
            ["description"] = item.Description,
            ["scope"] = item.Scope,
            ["team_id"] = item.TeamId,
            ["parent_id"] = item.ParentId,
            ["path"] = "/" + string.Join('/', path),
            ["kind"] = item.Kind,
            ["caps"] = new JsonObject { ["read"] = true, ["contribute"] = true, ["manage"] = true },
        };
    }

    private static JsonObject DocumentJson(Document doc) => new()
    {
        ["id"] = doc.Id,
        ["collection_id"] = doc.CollectionId,
        ["name"] = doc.File.Name,
        ["file_extension"] = Path.GetExtension(doc.File.Name).TrimStart('.'),
        ["file_size"] = doc.File.Data.Length,
        ["metadata"] = new JsonObject { ["file_name"] = doc.File.Name, ["content_type"] = doc.File.ContentType },
    };

    private static JsonObject AccessJson(StubState state, Collection item) => new()
    {
        ["collection_id"] = item.Id,
        ["owner"] = new JsonObject { ["id"] = state.User["id"]?.DeepClone(), ["name"] = state.User["name"]?.DeepClone() },
        ["grants"] = new JsonArray([.. item.Grants.Values.Select(grant => grant.DeepClone())]),
    };
}
