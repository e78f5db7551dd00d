using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Agents;

/// <summary>One language model a Zenvivia server offers.</summary>
public sealed record ModelOption(string Id, string Name)
{
    /// <summary>Id "auto", which lets the server decide.</summary>
    public const string AutoId = "auto";

    /// <summary>The name a model id has on screen, falling back to the id or to auto-selection.</summary>
    public static string TitleFor(string id, IReadOnlyList<ModelOption> models) =>
        models.FirstOrDefault(model => model.Id == id)?.Name ?? (id == AutoId ? "Авто" : id);

    public static ModelOption FromJson(JsonNode json)
    {
        if (AgentsJson.Filled(json, "id") is not { } id)
            return null;

        var type = AgentsJson.Filled(json, "type");

        // A missing type counts as a chat model, and any other type yields null, so only chat
        // models become options.
        if (type is not null && type != "chat")
            return null;

        // The fallback name matches TitleFor, so auto shows the same title either way.
        return new ModelOption(id, AgentsJson.Filled(json, "name") ?? (id == AutoId ? "Авто" : id));
    }
}

/// <summary>One project a server knows.</summary>
public sealed record ProjectOption(string Id, string Name)
{
    public static ProjectOption FromJson(JsonNode json) =>
        AgentsJson.Filled(json, "id") is { } id ? new ProjectOption(id, AgentsJson.Filled(json, "name") ?? id) : null;
}
