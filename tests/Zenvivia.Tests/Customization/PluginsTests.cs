/*
 * Tests the plugins service against the stub server. It checks the local upload rule by file name,
 * then uploads a zip holding a plugin manifest, an MCP server list and a skill. The test binds
 * that server to a corporate connection and disables the plugin. A second test checks that delete
 * is refused while a project depends on the plugin. Plugin() builds the archive both tests upload.
 */
using Xunit;
using Zenvivia.Core;
using Zenvivia.Core.Customization;

namespace Zenvivia.Tests.Customization;

/// <summary>Plugins through the Core service against the stand-in: upload, enable, bindings and the delete that dependents hold up.</summary>
public sealed class PluginsTests
{
    /// <summary>
    /// The manifest names the plugin crm-tools, and .mcp.json declares one server named crm.
    /// </summary>
    private static byte[] Plugin() => SkillsTests.Zip(
        (".claude-plugin/plugin.json", """{"name":"crm-tools","version":"1.2.0","description":"Инструменты CRM"}"""),
        (".mcp.json", """{"mcpServers":{"crm":{"command":"crm"}}}"""),
        ("skills/deal/SKILL.md", "---\nname: deal\ndescription: Сделки\n---\n"));

    [Fact]
    public async Task UploadedPluginIsBoundAndEnabled()
    {
        await using var session = await CustomizationSession.StartAsync();
        var plugins = session.Services.Plugins;
        // Validate returns null for an accepted name and size, and a message for a .tar name.
        Assert.Null(PluginUpload.Validate("crm.zip", 1024));
        Assert.NotNull(PluginUpload.Validate("crm.tar", 1024));
        var plugin = await plugins.UploadAsync("crm.zip", Plugin());
        Assert.Equal("crm-tools", Assert.Single(await plugins.ListAsync()).Name);
        Assert.Equal("crm", Assert.Single(plugin.Servers).Name);

        var corporate = await session.Services.Integrations.CorporateConnectionsAsync(ownCatalog: true);
        // Binds the plugin's crm server to the first corporate connection. The server is then
        // reported as available.
        var bound = await plugins.SaveBindingsAsync(plugin.Id, new Dictionary<string, PluginBinding> { ["crm"] = new PluginBinding.Corporate(corporate[0].Key) });
        Assert.True(Assert.Single(bound.Servers).IsAvailable);
        Assert.False((await plugins.SetEnabledAsync(plugin.Id, false)).IsEnabled);
        // Bytes that are not a zip are refused by the server. PluginMessage returns the server's
        // text, with Fallback passed in for when none is present.
        var refused = await Assert.ThrowsAsync<ApiException>(() => plugins.UploadAsync("broken.zip", [1, 2, 3]));
        Assert.Equal("Файл не является zip-архивом", refused.PluginMessage(PluginUpload.Fallback));
    }

    [Fact]
    public async Task DeleteIsHeldUpByDependentsUntilForced()
    {
        await using var session = await CustomizationSession.StartAsync();
        var plugin = await session.Services.Plugins.UploadAsync("crm.zip", Plugin());
        lock (session.Stub.State.Gate)
            session.Data.PluginProjects[plugin.Id] = [new System.Text.Json.Nodes.JsonObject { ["id"] = "p1", ["name"] = "Продажи 2025" }];
        Assert.Equal("Продажи 2025", Assert.Single((await session.Services.Plugins.DependentsAsync(plugin.Id)).Projects).Name);

        // A delete without force is refused, and the conflict error carries the dependent
        // projects.
        var conflict = await Assert.ThrowsAsync<ApiException>(() => session.Services.Plugins.DeleteAsync(plugin.Id, force: false));
        Assert.Equal("p1", Assert.Single(PluginDependents.FromConflict(conflict)!.Projects).Id);
        // An error that is not a server conflict, such as a timeout, yields null.
        Assert.Null(PluginDependents.FromConflict(new ApiException(ConnectionFailure.TimedOut)));
        // A forced delete goes through despite the dependent project.
        await session.Services.Plugins.DeleteAsync(plugin.Id, force: true);
        Assert.Empty(await session.Services.Plugins.ListAsync());
    }
}
