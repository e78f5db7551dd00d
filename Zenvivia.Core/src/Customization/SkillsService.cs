using System.Net.Http;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

/// <summary>
/// The skills endpoints, beside the agents' <c>/api/v1/agents/skills</c>. Single-object calls
/// throw Malformed when the reply cannot be read.
/// </summary>
public sealed class SkillsService(ApiClient api) : ISkillsService
{
    private const string Root = "/api/v1/agents/skills/";

    private static string Path(string id, string suffix = "") => Root + ServicePaths.Segment(id) + suffix;

    private static Skill Parsed(JsonNode? json) => Skill.FromJson(json) ?? throw ApiException.Malformed();

    private async Task<IReadOnlyList<T>> Items<T>(string path, Func<JsonNode?, T?> read, CancellationToken cancellation) where T : class =>
        await api.SendAsync(ApiRequest.Get(path), cancellation).ConfigureAwait(false) is JsonArray items
            ? [.. items.Select(read).OfType<T>()]
            : throw ApiException.Malformed();

    public Task<IReadOnlyList<Skill>> ListAsync(CancellationToken cancellation = default) =>
        Items(Root + "library", Skill.FromJson, cancellation);

    public Task<IReadOnlyList<BuiltinSkill>> BuiltinAsync(CancellationToken cancellation = default) =>
        Items(Root + "builtin", BuiltinSkill.FromJson, cancellation);

    public Task<IReadOnlyList<SkillFolder>> FoldersAsync(CancellationToken cancellation = default) =>
        Items(Root + "folders", SkillFolder.FromJson, cancellation);

    public async Task<Skill> UploadAsync(string fileName, byte[] data, CancellationToken cancellation = default) =>
        Parsed(await api.SendAsync(
            Uploads.Request(Root + "upload", fileName,
                fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? "application/zip" : "text/markdown", data),
            cancellation).ConfigureAwait(false));

    public async Task<Skill> UpdateAsync(string id, bool? isEnabled = null, string? title = null, CancellationToken cancellation = default)
    {
        var body = new JsonObject();
        if (isEnabled is { } enabled) body["enabled"] = enabled;
        if (title is not null) body["display_name"] = title;
        return Parsed(await api.SendAsync(ApiRequest.Json(HttpMethod.Patch, Path(id), body), cancellation).ConfigureAwait(false));
    }

    public async Task<SkillContent> ContentAsync(string id, CancellationToken cancellation = default) =>
        SkillContent.FromJson(await api.SendAsync(ApiRequest.Get(Path(id, "/content")), cancellation).ConfigureAwait(false))
            ?? throw ApiException.Malformed();

    public async Task<Skill> SaveSourceAsync(string id, string markdown, CancellationToken cancellation = default) =>
        Parsed(await api.SendAsync(
            ApiRequest.Json(HttpMethod.Put, Path(id, "/source"), new JsonObject { ["raw_markdown"] = markdown }),
            cancellation).ConfigureAwait(false));

    public async Task<string> FileTextAsync(string id, string path, CancellationToken cancellation = default) =>
        System.Text.Encoding.UTF8.GetString(await FileDataAsync(id, path, cancellation).ConfigureAwait(false));

    public Task<byte[]> FileDataAsync(string id, string path, CancellationToken cancellation = default) =>
        api.DataAsync(ApiRequest.Get(Path(id, "/file"), new KeyValuePair<string, string>("path", path)), cancellation);

    public Task<byte[]> ArchiveAsync(string id, CancellationToken cancellation = default) =>
        api.DataAsync(ApiRequest.Get(Path(id, "/archive")), cancellation);

    public Task DeleteAsync(string id, bool deactivate, CancellationToken cancellation = default) =>
        api.SendAsync(new ApiRequest(HttpMethod.Delete, Path(id)) { Query = deactivate ? [new("deactivate", "true")] : [] }, cancellation);
}
