/*
 * Wraps the plugin endpoints under /api/v1/plugins/ and sends every call through the one
 * ApiClient, with no other state. Replies become Plugin or PluginDependents values. The per-plugin
 * calls build their URL with Path, and those that return a plugin go through Parsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvivia.Core.Customization;

/// <summary>Installed MCP plugins: the list, the zip upload, and per-plugin enable, connection
/// mappings, and delete.</summary>
public sealed class PluginsService : IPluginsService
{
    private readonly ApiClient _api;

    /// <param name="api">The authenticated caller every request is sent through.</param>
    public PluginsService(ApiClient api) => _api = api;

    /// <summary>
    /// Turns a reply that Plugin.FromJson rejects into a malformed-response ApiException, so the
    /// single-plugin methods never return null.
    /// </summary>
    private static Plugin Parsed(JsonNode? json) => Plugin.FromJson(json) ?? throw ApiException.Malformed();

    /// <summary>
    /// The id goes through ServicePaths.Segment before it is placed in the URL, rather than being
    /// spliced in raw.
    /// </summary>
    private static string Path(string id) => $"/api/v1/plugins/{ServicePaths.Segment(id)}";

    /// <inheritdoc />
    public async Task<IReadOnlyList<Plugin>> ListAsync(CancellationToken cancellation = default)
    {
        // Any reply that is not a JSON array, including a null body, counts as malformed rather
        // than as an empty list.
        if (await _api.SendAsync(ApiRequest.Get("/api/v1/plugins/"), cancellation).ConfigureAwait(false)
            is not JsonArray array)
        {
            throw ApiException.Malformed();
        }
        // Rows that Plugin.FromJson returns null for are dropped, so one bad row does not fail the
        // whole list.
        return [.. array.Select(Plugin.FromJson).OfType<Plugin>()];
    }

    /// <inheritdoc />
    public async Task<Plugin> UploadAsync(string fileName, byte[] data, CancellationToken cancellation = default)
        => Parsed(await _api.SendAsync(
            Uploads.Request("/api/v1/plugins/", fileName, "application/zip", data),
            cancellation).ConfigureAwait(false));

    /// <inheritdoc />
    public async Task<Plugin> SetEnabledAsync(string id, bool isEnabled, CancellationToken cancellation = default)
        => Parsed(await _api.SendAsync(
            ApiRequest.Json(HttpMethod.Patch, Path(id), new JsonObject { ["enabled"] = isEnabled }),
            cancellation).ConfigureAwait(false));

    /// <inheritdoc />
    public async Task<Plugin> SaveBindingsAsync(
        string id,
        IReadOnlyDictionary<string, PluginBinding> bindings,
        CancellationToken cancellation = default)
    {
        var body = new JsonObject();
        // Each environment name becomes a key in the body, so the request has the shape
        // {"bindings": {"prod": <binding json>}}. An empty dictionary sends an empty bindings
        // object.
        foreach (var (environmentName, binding) in bindings)
        {
            body[environmentName] = binding.Json;
        }
        var request = new JsonObject { ["bindings"] = body };
        return Parsed(
            await _api.SendAsync(ApiRequest.Json(HttpMethod.Put, Path(id) + "/mcp-bindings", request), cancellation)
                .ConfigureAwait(false));
    }

    /// <inheritdoc />
    public async Task<PluginDependents> DependentsAsync(string id, CancellationToken cancellation = default)
        => PluginDependents.FromJson(
            await _api.SendAsync(ApiRequest.Get(Path(id) + "/dependents"), cancellation).ConfigureAwait(false));

    /// <inheritdoc />
    public async Task DeleteAsync(string id, bool force, CancellationToken cancellation = default)
        => await _api.SendAsync(
                new ApiRequest(HttpMethod.Delete, Path(id))
                {
                    Query = force ? [new("force", "true")] : [],
                },
                cancellation)
            .ConfigureAwait(false);
}
