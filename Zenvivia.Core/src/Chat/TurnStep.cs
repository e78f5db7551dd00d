
/*
 * Reads one step of a turn from JSON: a required id, a two-way status and optional summary, label,
 * agent, tool run id, query and tool detail. Steps whose id starts with "tool:" stand for tool
 * calls, and their tool name is taken from the rest of the id.
 */
namespace Zenvivia.Core.Chat;

public sealed record TurnStep(string Id, TurnStepStatus Status)
{
    private const string ToolPrefix = "tool:";

    public string? Summary { get; init; }
    public string? Label { get; init; }
    public string? AgentId { get; init; }
    public string? ToolRunId { get; init; }
    public string? Query { get; init; }
    public ToolDetail? Detail { get; init; }

    /// <summary>
    /// Compares ordinally, so "tool:grep" gives "grep" while "Tool:grep" or "step1" gives null.
    /// </summary>
    public string? ToolName =>
        Id.StartsWith(ToolPrefix, StringComparison.Ordinal) ? Id[ToolPrefix.Length..] : null;

    internal static TurnStep? FromJson(System.Text.Json.Nodes.JsonNode? json)
    {
        var id = JsonReading.NonBlank(Json.At(json, "id"));
        // A step without a usable id is dropped.
        if (id is null) return null;
        // Only the exact text "done" marks a step Done; a missing or other status counts as
        // Running.
        return new TurnStep(id, Json.Str(Json.At(json, "status")) == "done" ? Chat.TurnStepStatus.Done : Chat.TurnStepStatus.Running)
        {
            Summary = JsonReading.NonBlank(Json.At(json, "summary")),
            Label = JsonReading.NonBlank(Json.At(json, "label")),
            AgentId = JsonReading.NonBlank(Json.At(json, "agentId")),
            ToolRunId = JsonReading.NonBlank(Json.At(json, "toolRunId")),
            Query = JsonReading.NonBlank(Json.At(json, "query")),
            Detail = ToolDetail.FromJson(Json.At(json, "detail")),
        };
    }
}
