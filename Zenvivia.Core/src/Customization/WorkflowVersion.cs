/*
 * Reads one workflow version of a scenario from JSON and renders a short count summary. Only a
 * missing id yields null. Other absent fields fall back to empty strings, zero or empty lists, so
 * a parsed version can differ from the constructor defaults of 1 and "active".
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

public sealed record WorkflowVersion(string Id, string ScenarioId)
{
    public int Number { get; init; } = 1;
    public string Status { get; init; } = "active";
    public IReadOnlyList<WorkflowStep> Steps { get; init => field = Values.List(value); } = Values.Empty<WorkflowStep>();
    public IReadOnlyList<WorkflowVariable> Variables { get; init => field = Values.List(value); } = Values.Empty<WorkflowVariable>();
    public string Fingerprint { get; init; } = "";
    public DateTimeOffset? CreatedAt { get; init; }
    public int RunCount { get; init; }
    public WorkflowGraph? Graph { get; init; }

    public static WorkflowVersion? FromJson(JsonNode? json)
    {
        var id = JsonSupport.Identifier(Json.At(json, "id"));
        if (id is null) return null;
        return new WorkflowVersion(id, JsonSupport.Identifier(Json.At(json, "scenario_id")) ?? "")
        {
            // An absent version number becomes 0 here rather than the property default of 1.
            Number = (int)(Json.Int(Json.At(json, "version")) ?? 0),
            Status = Json.Str(Json.At(json, "status")) ?? "",
            Steps = [.. Json.Arr(Json.At(json, "steps")).Where(item => JsonSupport.IsObject(item)).Select(item => new WorkflowStep(item))],
            Variables = [.. Json.Arr(Json.At(json, "variables")).Where(item => JsonSupport.IsObject(item)).Select(item => new WorkflowVariable(item))],
            Fingerprint = Json.Str(Json.At(json, "fingerprint")) ?? "",
            CreatedAt = JsonSupport.Timestamp(Json.At(json, "created_at")),
            RunCount = (int)(Json.Int(Json.At(json, "run_count")) ?? 0),
            Graph = WorkflowGraph.FromJson(Json.At(json, "graph"))
        };
    }

    /// <summary>
    /// When Graph is set, the summary shows its node and edge counts and ignores steps and
    /// variables. Otherwise it joins the step count and the launch-field count with a middle dot.
    /// Format.Plural chooses the noun form for each count.
    /// </summary>
    public string Summary =>
        Graph is { } graph
            ? $"{graph.Nodes.Count} {Format.Plural(graph.Nodes.Count, "узел", "узла", "узлов")} · {graph.Edges.Count} {Format.Plural(graph.Edges.Count, "связь", "связи", "связей")}"
            : $"{Steps.Count} {Format.Plural(Steps.Count, "шаг", "шага", "шагов")}" + $" · {Variables.Count} {Format.Plural(Variables.Count, "поле", "поля", "полей")} запуска";
}
