/*
 * Builds a record of one tool call made during a chat turn from JSON, keeping the tool's name,
 * status, optional label, run id, query, detail and the agent it belongs to, and gives each action
 * an identifier for lookup.
 */
namespace Zenvivia.Core.Chat;

public sealed record ToolAction(string Name, ToolActionStatus Status)
{
    public string? Label { get; init; }
    public string? RunId { get; init; }
    public string? Query { get; init; }
    public ToolDetail? Detail { get; init; }
    public string? AgentId { get; init; }
    /// <summary>
    /// Prefers the run id; without one it joins agent id and tool name, so AgentId "a1" and Name
    /// "grep" give "a1/tool:grep", and a null AgentId gives "/tool:grep".
    /// </summary>
    public string Id => RunId ?? $"{AgentId}/tool:{Name}";

    internal static ToolAction? FromJson(System.Text.Json.Nodes.JsonNode? json, string? agentId)
    {
        var name = JsonReading.NonBlank(Json.At(json, "name"));
        // Without a usable name no action is built.
        if (name is null) return null;
        // A status the parser cannot map counts as Done.
        return new ToolAction(name, RawValues.Parse<ToolActionStatus>(Json.Str(Json.At(json, "status"))) ?? ToolActionStatus.Done)
        {
            Label = JsonReading.NonBlank(Json.At(json, "label")),
            RunId = JsonReading.NonBlank(Json.At(json, "runId")),
            Query = JsonReading.NonBlank(Json.At(json, "query")),
            Detail = ToolDetail.FromJson(Json.At(json, "detail")),
            AgentId = agentId,
        };
    }
}
