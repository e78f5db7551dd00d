/*
 * Reads a workflow problem from JSON, returning null unless both code and message are present;
 * node and field are optional.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

public sealed record WorkflowProblem(string Code, string Message)
{
    public string? NodeId { get; init; }
    public string? Field { get; init; }
    /// <summary>
    /// A missing node or field leaves an empty segment, so code X and message m with neither give
    /// "X:::m".
    /// </summary>
    public string Id => $"{Code}:{NodeId ?? ""}:{Field ?? ""}:{Message}";

    public static WorkflowProblem? FromJson(JsonNode? json)
    {
        var code = Json.Str(Json.At(json, "code"));
        var message = Json.Str(Json.At(json, "message"));
        return code is null || message is null ? null : new WorkflowProblem(code, message)
        {
            NodeId = JsonSupport.NonBlank(Json.At(json, "node_id")),
            Field = JsonSupport.NonBlank(Json.At(json, "field"))
        };
    }
}
