/*
 * Reads a workflow's state from JSON: its problems, its tool warnings per key, and whether a tool
 * check is pending. A missing id yields null. Problem entries that cannot be parsed are dropped,
 * and keys whose warning list is empty are left out.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

public sealed record WorkflowState(string Id)
{
    public IReadOnlyList<WorkflowProblem> Problems { get; init => field = Values.List(value); } = Values.Empty<WorkflowProblem>();
    public ValueMap<IReadOnlyList<string>> ToolWarnings { get; init; } = ValueMap<IReadOnlyList<string>>.Empty;
    public bool IsToolCheckPending { get; init; }

    public static WorkflowState? FromJson(JsonNode? json)
    {
        var id = JsonSupport.Identifier(Json.At(json, "id"));
        return id is null ? null : new WorkflowState(id)
        {
            Problems = [.. Json.Arr(Json.At(json, "problems")).Select(WorkflowProblem.FromJson).OfType<WorkflowProblem>()],
            ToolWarnings = Warnings(Json.Obj(Json.At(json, "tool_warnings")).Select(pair => (pair.Key, JsonSupport.NonEmptyStrings(pair.Value)))),
            IsToolCheckPending = Json.Bool(Json.At(json, "tool_check_pending")) ?? false
        };
    }

    /// <summary>
    /// FromJson uses this to build its warnings. A key whose list has zero values is omitted rather
    /// than stored with an empty list.
    /// </summary>
    public static ValueMap<IReadOnlyList<string>> Warnings(IEnumerable<(string Key, IReadOnlyList<string> Values)> items) =>
        items.Where(item => item.Values.Count > 0)
            .Select(item => KeyValuePair.Create(item.Key, Values.List(item.Values)))
            .ToValueMap();
}
