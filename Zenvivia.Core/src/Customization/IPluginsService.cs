namespace Zenvivia.Core.Customization;

/// <summary>Installed MCP plugins: the list, the zip upload, and per-plugin enable, connection
/// mappings, dependents and delete.</summary>
public interface IPluginsService
{
    Task<IReadOnlyList<Plugin>> ListAsync(CancellationToken cancellation = default);

    Task<Plugin> UploadAsync(string fileName, byte[] data, CancellationToken cancellation = default);

    Task<Plugin> SetEnabledAsync(string id, bool isEnabled, CancellationToken cancellation = default);

    Task<Plugin> SaveBindingsAsync(string id, IReadOnlyDictionary<string, PluginBinding> bindings, CancellationToken cancellation = default);

    Task<PluginDependents> DependentsAsync(string id, CancellationToken cancellation = default);

    /// <summary>Without <paramref name="force"/> a plugin that projects or workflows use is refused (409).</summary>
    Task DeleteAsync(string id, bool force, CancellationToken cancellation = default);
}
