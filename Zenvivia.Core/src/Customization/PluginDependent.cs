using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

/// <summary>A plugin that keeps this one from leaving — one row of `PluginDependents`.</summary>
public sealed record PluginDependent(string Id, string Name)
{
    /// <summary>The name to show; falls back to the id for a plugin whose name is missing.</summary>
    public string Title => Name.Length == 0 ? Id : Name;
}

/// <summary>What still uses a plugin: the projects that attached its MCP server and the workflows
/// that invoke it. The delete-409 detail is the same wire shape, so one parser serves both.</summary>
public sealed record PluginDependents
{
    /// <summary>The delete conflict code.</summary>
    public const string ConflictCode = "plugin_has_dependents";

    /// <summary>
    /// Both lists start empty, so a value built with neither list set still reports IsEmpty and
    /// never hands out a null list.
    /// </summary>
    private readonly IReadOnlyList<PluginDependent> _projects = Values.Empty<PluginDependent>();
    private readonly IReadOnlyList<PluginDependent> _workflows = Values.Empty<PluginDependent>();

    /// <summary>Projects with the MCP server attached.</summary>
    public IReadOnlyList<PluginDependent> Projects
    {
        get => _projects;
        init => _projects = Values.List<PluginDependent>(value);
    }

    /// <summary>Workflows whose steps invoke the plugin.</summary>
    public IReadOnlyList<PluginDependent> Workflows
    {
        get => _workflows;
        init => _workflows = Values.List<PluginDependent>(value);
    }

    /// <summary>True when nothing depends on the plugin any more.</summary>
    public bool IsEmpty => Projects.Count == 0 && Workflows.Count == 0;

    /// <summary>Parses the dependents envelope (`projects` / `workflows` of `{id, name}`).</summary>
    public static PluginDependents FromJson(JsonNode json) => new()
    {
        Projects = Parse(Json.At(json, "projects")),
        Workflows = Parse(Json.At(json, "workflows")),
    };

    /// <summary>Reads the dependents out of a delete conflict, or returns null when the error is
    /// not one — so the caller handles the 409 without restating the contract.</summary>
    public static PluginDependents? FromConflict(Exception error)
    {
        // Only a 409 whose body code is plugin_has_dependents gives dependents. Any other failure,
        // including a 409 with another code, returns null and stays with the caller's usual error
        // handling.
        var server = Customization.ServiceErrors.ServerError(error);
        if (server is not { Status: 409 } || Json.Str(Json.At(server.Body, "code")) != ConflictCode)
        {
            return null;
        }
        // The dependents sit under detail, in the same projects/workflows shape that the
        // dependents endpoint returns.
        return FromJson(Json.At(server.Body, "detail"));
    }

    /// <summary>
    /// Rows without a usable id are dropped instead of failing the whole list.
    /// </summary>
    private static IReadOnlyList<PluginDependent> Parse(JsonNode? value) =>
        [.. Json.Arr(value).Select(ParseDependent).OfType<PluginDependent>()];

    private static PluginDependent? ParseDependent(JsonNode? item)
    {
        var id = JsonSupport.Identifier(Json.At(item, "id"));
        // A missing name becomes empty, so Title shows the id instead.
        return id == null ? null : new PluginDependent(id, Json.Str(Json.At(item, "name")) ?? "");
    }
}
