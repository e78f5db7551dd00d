using System.Text.Json.Nodes;

namespace Zenvivia.Core.Agents;

/// <summary>A service account agents can run as.</summary>
public sealed record ServiceAccount(string Id, string Name, bool IsActive = true)
{
    /// <summary>The account, or <c>null</c> when the node has no id (absent or empty).</summary>
    public static ServiceAccount FromJson(JsonNode json)
    {
        var id = AgentsJson.Filled(json, "id");

        // A missing or empty name falls back to the id, and a missing is_active counts as active.
        return id is null ? null : new(id, AgentsJson.Filled(json, "name") ?? id, AgentsJson.Flag(json, "is_active", true));
    }
}
