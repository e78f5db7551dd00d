/*
 * Turns chat, agent, model, file and masking operations into HTTP calls on a shared ApiClient and
 * maps the JSON replies into model types. Each method builds an ApiRequest with a path, query
 * pairs and an optional JSON or multipart body, awaits SendAsync or DataAsync, and hands the reply
 * to a FromJson parser or a JSON path lookup. Several methods throw ApiException.Malformed when
 * the reply lacks the expected shape instead of returning null. Identifiers go into paths through
 * ChatPaths.Segment, and every await uses ConfigureAwait(false), so continuations do not resume on
 * a captured context.
 */
using System.Globalization;
using System.Text;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

public sealed class ChatsService : IChatsService {
    private readonly ApiClient api;
    /// <summary>
    /// Upper bound on ids per statuses request; 120 unique ids go out as three requests of 50, 50
    /// and 20.
    /// </summary>
    internal const int StatusBatchSize = 50;

    public ChatsService(ApiClient api) => this.api = api;

    public async Task<IReadOnlyList<ChatInfo>> ListAsync(
        CancellationToken cancellation = default) =>
            ChatPaths.ChatList(await api.SendAsync(
                ApiRequest.Get("/api/v1/chats/list",
                    new KeyValuePair<string, string>("include_pinned", "true")),
                cancellation).ConfigureAwait(false));

    public async Task<IReadOnlyDictionary<string, ChatStatus>> StatusesAsync(
        IReadOnlyList<string> chatIds,
        CancellationToken cancellation = default) {
        // Results from all batches merge into one dictionary keyed by the ids the server reports;
        // an id that is missing from every reply is simply absent.
        var result = new Dictionary<string, ChatStatus>(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Ids are sent joined by commas, so empty ids and ids that contain a comma are skipped,
        // and duplicates are sent only once; with no usable ids no request is made and the
        // dictionary comes back empty.
        var unique = chatIds.Where(id => id.Length > 0 &&
            !id.Contains(',') && seen.Add(id)).ToList();

        for (var start = 0; start < unique.Count; start += StatusBatchSize) {
            var batch = unique.Skip(start).Take(StatusBatchSize);
            var root = await api.SendAsync(ApiRequest.Get(
                    "/api/v1/chats/statuses",
                    new KeyValuePair<string, string>("ids", string.Join(",", batch))),
                cancellation).ConfigureAwait(false);
            // Enumerates whatever Json.Obj yields for the "statuses" member; a later batch
            // overwrites an earlier entry that has the same key.
            foreach (var entry in Json.Obj(Json.At(root, "statuses")))
                result[entry.Key] = ChatStatus.FromJson(entry.Value);
        }

        return result;
    }

    public async Task<ChatHistoryPage> HistoryAsync(
        string chatId,
        int limit,
        string? before,
        CancellationToken cancellation = default) {
        var query = new List<KeyValuePair<string, string>>();
        query.Add(new KeyValuePair<string, string>(
            "messages_limit",
            Math.Min(Math.Max(limit, 1), 100).ToString(
                CultureInfo.InvariantCulture)));
        // Without a before cursor the query carries only the limit.
        if (before is not null) query.Add(new KeyValuePair<string, string>("before", before));
        // A reply that ChatHistoryPage.FromJson cannot parse becomes a Malformed exception.
        return ChatHistoryPage.FromJson(await api.SendAsync(
                ApiRequest.Get(
                    "/api/v1/chats/" + ChatPaths.Segment(chatId),
                    query.ToArray()),
                cancellation).ConfigureAwait(false))
            ?? throw ApiException.Malformed();
    }

    public async Task RenameAsync(
        string chatId, string title,
        CancellationToken cancellation = default) {
        // The title is nested under a "chat" object; the reply is not read, so success means only
        // that SendAsync completed.
        var body = new JsonObject {["chat"] = new JsonObject {
            ["title"] = title }};
        await api.SendAsync(ApiRequest.Json(HttpMethod.Post,
                "/api/v1/chats/" + ChatPaths.Segment(chatId), body),
            cancellation).ConfigureAwait(false);
    }

    public async Task DeleteAsync(
        string chatId, CancellationToken cancellation = default) =>
        await api.SendAsync(ApiRequest.Delete(
                "/api/v1/chats/" + ChatPaths.Segment(chatId)),
            cancellation).ConfigureAwait(false);

    /// <summary>
    /// Returns the pin state the server reports back rather than assuming it flipped; a missing or
    /// non-boolean "pinned" is treated as malformed.
    /// </summary>
    public async Task<bool> TogglePinAsync(
        string chatId, CancellationToken cancellation = default) {
        var root = await api.SendAsync(ApiRequest.Json(HttpMethod.Post,
                "/api/v1/chats/" + ChatPaths.Segment(chatId) + "/pin", null),
            cancellation).ConfigureAwait(false);
        return Json.Bool(Json.At(root, "pinned")) ?? throw ApiException.Malformed();
    }

    public async Task<ChatStatus> MarkViewedAsync(
        string chatId,
        CancellationToken cancellation = default) =>
        ChatStatus.FromJson(await api.SendAsync(
            ApiRequest.Json(HttpMethod.Post,
                "/api/v1/chats/" + ChatPaths.Segment(chatId) + "/viewed", null),
            cancellation).ConfigureAwait(false));
}

public sealed class AgentsService : IAgentsService {
    private readonly ApiClient api;

    public AgentsService(ApiClient api) => this.api = api;

    /// <summary>
    /// The scope travels as its snake_case RawValue name; the reply must be a JSON array, and items
    /// that ChatAgent.FromJson rejects are dropped rather than failing the call.
    /// </summary>
    public async Task<IReadOnlyList<ChatAgent>> ListAsync(
        ChatAgentScope scope,
        CancellationToken cancellation = default) =>
        await api.SendAsync(ApiRequest.Get("/api/v1/agents",
                new KeyValuePair<string, string>("scope", RawValues.RawValue(scope))),
            cancellation).ConfigureAwait(false) is JsonArray array
            ? [.. array.Select(ChatAgent.FromJson).OfType<ChatAgent>()]
            : throw ApiException.Malformed();

    /// <summary>
    /// ChatPaths.Page turns the page number into query pairs, and the same ChatList helper that
    /// ListAsync uses parses the reply.
    /// </summary>
    public async Task<IReadOnlyList<ChatInfo>> ChatsAsync(
        string agentId,
        int page,
        CancellationToken cancellation = default) =>
            ChatPaths.ChatList(await api.SendAsync(
                ApiRequest.Get("/api/v1/agents/" + ChatPaths.Segment(agentId) +
                    "/chats", ChatPaths.Page(page)),
                cancellation).ConfigureAwait(false));

    public async Task<ChatInfo> CreateChatAsync(
        string agentId, string title,
        CancellationToken cancellation = default) {
        // Creates the chat with an empty message list and links it to the agent through the
        // top-level "agent_id".
        var body = new JsonObject {
            ["chat"] = new JsonObject {
                ["title"] = title,
                ["messages"] = new JsonArray()
            },
            ["agent_id"] = agentId
        };
        return ChatInfo.FromJson(await api.SendAsync(ApiRequest.Json(
                HttpMethod.Post,
                "/api/v1/chats/new",
                body), cancellation).ConfigureAwait(false))
            ?? throw ApiException.Malformed();
    }
}

public sealed class ModelsService : IModelsService {
    private readonly ApiClient api;

    public ModelsService(ApiClient api) => this.api = api;

    /// <summary>
    /// Reads the model list from the reply's "data" member, which must be an array; entries that
    /// cannot be parsed are skipped.
    /// </summary>
    public async Task<IReadOnlyList<ChatModelOption>> ListAsync(
        CancellationToken cancellation = default) =>
        Json.At(await api.SendAsync(
                ApiRequest.Get("/api/models", []), cancellation).ConfigureAwait(false),
            "data") is JsonArray array
            ? [.. array.Select(ChatModelOption.FromJson).OfType<ChatModelOption>()]
            : throw ApiException.Malformed();
}

public sealed class FilesService : IFilesService {
    private readonly ApiClient api;

    public FilesService(ApiClient api) => this.api = api;

    public async Task<UploadedFile> UploadAsync(
        string fileName,
        string contentType,
        byte[] data,
        CancellationToken cancellation = default) {
        var form = new MultipartForm(fileName, contentType, data);
        // The request is built directly rather than through ApiRequest.Json, so the multipart body
        // and its boundary-bearing content type go out as prepared; the query sends process=false.
        var request = new ApiRequest(HttpMethod.Post, "/api/v1/files/") {
            Query = [new KeyValuePair<string, string>("process", "false")],
            Body = form.Body,
            ContentType = form.ContentType
        };
        return UploadedFile.FromJson(await api.SendAsync(
            request,
            cancellation).ConfigureAwait(false))
            ?? throw ApiException.Malformed();
    }

    /// <summary>
    /// DataAsync returns the raw response bytes, not parsed JSON; ThumbnailAsync below works the
    /// same way.
    /// </summary>
    public async Task<byte[]> ContentAsync(
        string fileId,
        CancellationToken cancellation = default) =>
        await api.DataAsync(ApiRequest.Get(
            "/api/v1/files/" + ChatPaths.Segment(fileId) + "/content",
            []), cancellation).ConfigureAwait(false);

    public async Task<byte[]> ThumbnailAsync(
        string thumbnailFileId,
        CancellationToken cancellation = default) =>
        await api.DataAsync(ApiRequest.Get(
            "/api/v1/files/" + ChatPaths.Segment(thumbnailFileId) + "/thumbnail",
            []), cancellation).ConfigureAwait(false);
}

/// <summary>
/// Builds a single-part multipart/form-data body that holds one file under the field name "file";
/// ContentType must be sent with Body because it names the boundary that delimits the part.
/// </summary>
internal sealed class MultipartForm {
    public string Boundary { get; }
    public byte[] Body { get; }
    public string ContentType => "multipart/form-data; boundary=" + Boundary;

    public MultipartForm(
        string fileName,
        string contentType,
        byte[] data,
        string? boundary = null) {
        // A boundary passed in by the caller is used as given, which makes the output repeatable;
        // otherwise the prefix plus an uppercase GUID makes it unlikely that the file bytes
        // contain the boundary.
        Boundary = boundary
            ?? "zenvivia-" + Guid.NewGuid().ToString().ToUpperInvariant();
        var header =
            $"--{Boundary}\r\n" +
            $"Content-Disposition: form-data; name=\"file\"; " +
            $"filename=\"{Escaped(fileName)}\"\r\n" +
            $"Content-Type: {HeaderValue(contentType)}\r\n\r\n";
        // The initial capacity is only an estimate; doubling the header length allows for
        // multi-byte UTF-8 characters, and the stream grows if that is not enough.
        using var output = new MemoryStream(
            data.Length + header.Length * 2 + Boundary.Length + 16);
        output.Write(Encoding.UTF8.GetBytes(header));
        output.Write(data);
        // The closing delimiter, with its trailing "--", ends the only part.
        output.Write(Encoding.UTF8.GetBytes("\r\n--" + Boundary + "--\r\n"));
        Body = output.ToArray();
    }

    /// <summary>
    /// Percent-encodes quotes and line breaks so a file name cannot end the quoted filename
    /// parameter or the header line early: a"b.txt is written as a%22b.txt.
    /// </summary>
    private static string Escaped(string name) =>
        name.Replace("\"", "%22", StringComparison.Ordinal)
            .Replace("\r", "%0D", StringComparison.Ordinal)
            .Replace("\n", "%0A", StringComparison.Ordinal);

    /// <summary>
    /// Removes line breaks so the content type stays on one header line.
    /// </summary>
    private static string HeaderValue(string value) =>
        value.Replace("\r", "", StringComparison.Ordinal)
            .Replace("\n", "", StringComparison.Ordinal);
}

public sealed record MaskingSettings(
    bool ChatMaskingEnabled,
    bool MaskingRequired = false,
    bool CanDisableMasking = true) {
    /// <summary>
    /// Returns null unless "chat_masking_enabled" reads as a boolean; the other two flags fall back
    /// to false when absent, unlike the constructor's default of true for CanDisableMasking.
    /// </summary>
    internal static MaskingSettings? FromJson(JsonNode? json) =>
        Json.Bool(Json.At(json, "chat_masking_enabled"))
            is { } enabled
            ? new MaskingSettings(
                enabled,
                Json.Bool(Json.At(json, "masking_required")) ?? false,
                Json.Bool(Json.At(json, "can_disable_masking")) ?? false)
            : null;

    /// <summary>
    /// Copies the three masking flags onto a new SessionUser and leaves every other property of the
    /// given user unchanged.
    /// </summary>
    internal SessionUser AppliedTo(SessionUser user) => user with {
        ChatMaskingEnabled = ChatMaskingEnabled,
        MaskingRequired = MaskingRequired,
        CanDisableMasking = CanDisableMasking
    };
}

public sealed class MaskingService : IMaskingService {
    private readonly ApiClient api;

    public MaskingService(ApiClient api) => this.api = api;

    public async Task<MaskingSettings> SetChatMaskingAsync(
        bool isOn,
        CancellationToken cancellation = default) {
        var request = ApiRequest.Json(HttpMethod.Put,
            "/api/v1/users/me/chat-masking-preference",
            new JsonObject { ["chat_masking_enabled"] = isOn });
        // The reply is parsed as the resulting settings; a reply without a boolean
        // "chat_masking_enabled" becomes a Malformed exception.
        return MaskingSettings.FromJson(await api.SendAsync(request, cancellation)
            .ConfigureAwait(false)) ?? throw ApiException.Malformed();
    }
}
