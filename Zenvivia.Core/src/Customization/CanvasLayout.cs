/*
 * Computes canvas positions and captioned edges for a workflow diagram in two forms. The first is
 * a node graph laid out by link distance from its start nodes. The second is a flat list of steps
 * laid out by dependency between a synthetic entry node and a synthetic result node. Both forms
 * share StripWidth, which sizes a strip from its fullest row, and Origin, which centres each row
 * inside that strip. As a result, nodes of one row sit side by side and rows stack downward.
 */
namespace Zenvivia.Core.Customization;

public static class CanvasLayout
{
    /// <summary>
    /// Legacy uses these as the ids of its synthetic entry and result nodes and inside edge keys.
    /// </summary>
    public const string EntryId = "__workflow_scenario_entry__";
    public const string ResultId = "__workflow_scenario_result__";

    /// <summary>
    /// The strip width is the fullest row's node widths and gaps plus 160 of margin, never below
    /// MinimumWidth. For 3 columns that is 3 node widths, 2 column gaps and 160.
    /// </summary>
    private static double StripWidth(int columns) =>
        Math.Max(CanvasMetrics.MinimumWidth, columns * CanvasMetrics.NodeSize.Width + (columns - 1) * CanvasMetrics.ColumnGap + 160);
    /// <summary>
    /// The row's total width is centred in the strip, then each node steps right by one node width
    /// plus a gap, so a single node is centred exactly. The y value grows by one node height plus
    /// RowGap for each row below Padding.
    /// </summary>
    private static CanvasPoint Origin(int index, int count, int row, double stripWidth)
    {
        var node = CanvasMetrics.NodeSize;
        var width = count * node.Width + (count - 1) * CanvasMetrics.ColumnGap;
        return new((stripWidth - width) / 2 + index * (node.Width + CanvasMetrics.ColumnGap), CanvasMetrics.Padding + row * (node.Height + CanvasMetrics.RowGap));
    }

    /// <summary>
    /// Places each node without a stored Position in the row equal to its breadth-first distance
    /// from the start nodes, keeps stored positions as they are, and turns the kept links into
    /// captioned edges.
    /// </summary>
    public static CanvasGraph Graph(WorkflowGraph graph)
    {
        var nodes = graph.Nodes;
        var ids = nodes.Select(node => node.Id).ToHashSet();
        // Links whose ends are not both existing nodes are dropped before both the layout and the
        // edge building.
        var links = graph.Links.Where(link => ids.Contains(link.Source) && ids.Contains(link.Target)).ToList();
        var level = new Dictionary<string, int>();
        // The frontier grows while it is walked, so each reached node gets its shortest distance
        // from any start node and keeps it. With start→A, start→B and A→B, B gets level 1, not 2.
        var frontier = nodes.Where(node => node.Kind == "start").Select(node => node.Id).ToList();
        foreach (var id in frontier) level[id] = 0;
        for (var index = 0; index < frontier.Count; index += 1)
        {
            foreach (var link in links.Where(link => link.Source == frontier[index] && !level.ContainsKey(link.Target)))
            {
                level[link.Target] = level.GetValueOrDefault(frontier[index]) + 1;
                frontier.Add(link.Target);
            }
        }
        // Nodes no start node reaches go one row below the deepest reached level; with no start
        // node at all, every unplaced node lands in row 0.
        var deepest = (level.Count == 0 ? -1 : level.Values.Max()) + 1;
        var rows = new Dictionary<int, List<string>>();
        foreach (var node in nodes.Where(node => node.Position is null))
        {
            if (!rows.TryGetValue(level.GetValueOrDefault(node.Id, deepest), out var members)) rows[level.GetValueOrDefault(node.Id, deepest)] = members = [];
            members.Add(node.Id);
        }
        // The strip follows the fullest row; Math.Max keeps one column when every node already has
        // a position.
        var stripWidth = StripWidth(Math.Max(1, rows.Count == 0 ? 0 : rows.Values.Max(members => members.Count)));
        var placed = new Dictionary<string, CanvasPoint>();
        // Row keys can skip numbers because only unplaced nodes are grouped, so each row's y comes
        // from its level key, not from dictionary order.
        foreach (var (row, members) in rows) for (var index = 0; index < members.Count; index += 1) placed[members[index]] = Origin(index, members.Count, row, stripWidth);
        var source = new Dictionary<string, WorkflowNode>();
        // With duplicate ids, the first node serves as the edge source.
        foreach (var node in nodes) source.TryAdd(node.Id, node);
        var seen = new HashSet<string>();
        var edges = new List<CanvasEdge>();
        for (var number = 0; number < links.Count; number += 1)
        {
            var edge = links[number];
            if (!source.TryGetValue(edge.Source, out var origin)) continue;
            string label;
            // The else port gets a fixed caption, and any other port must name a branch with a
            // non-empty id or the edge is dropped; a blank label shows the branch id. Other node
            // kinds keep only out edges, uncaptioned.
            if (origin.Kind == "condition")
            {
                if (edge.Port == "else") label = "В остальных случаях";
                else
                {
                    var branch = origin.Branches.FirstOrDefault(item => item.Id == edge.Port && item.Id.Length > 0);
                    if (branch is null) continue;
                    label = branch.Label.Trim().Length == 0 ? branch.Id : branch.Label;
                }
            }
            else if (edge.Port == "out") label = "";
            else continue;
            // A repeated key gets the link index prefixed, so a second link keyed ab at index 4
            // becomes 4:ab and edge ids stay distinct.
            var key = edge.Key;
            edges.Add(new(seen.Add(key) ? key : $"{number}:{key}", edge.Source, edge.Target) { Label = label, Port = edge.Port });
        }
        // An empty title falls back to the id, line breaks in summaries become spaces, and a
        // stored Position overrides the computed one.
        return new()
        {
            Nodes = [.. nodes.Select(node => new CanvasNode(
                node.Id,
                node.Title.Length == 0 ? node.Id : node.Title,
                node.KindLabel,
                node.Summary.Replace("\n", " ", StringComparison.Ordinal),
                Symbol(node.Kind),
                Tone(node.Kind),
                node.Position ?? placed.GetValueOrDefault(node.Id)))],
            Edges = edges,
        };
    }

    /// <summary>
    /// Unknown kinds get the checklist symbol here and the Step tone in Tone.
    /// </summary>
    public static string Symbol(string kind) => kind switch
    {
        "start" => "doc.text",
        "action" => "bolt",
        "condition" => "arrow.triangle.branch",
        _ => "checklist"
    };
    public static CanvasTone Tone(string kind) => kind switch
    {
        "start" => CanvasTone.Input,
        "action" => CanvasTone.Action,
        "condition" => CanvasTone.Branch,
        _ => CanvasTone.Step
    };

    // MARK: - Старые сценарии (шаги вместо узлов)

    /// <summary>
    /// Схема шагового сценария между узлами входа и результата. Расстановка — сетка
    /// слоями по зависимостям: шаг стоит строкой ниже самой глубокой своей зависимости,
    /// так что зависимости всегда идут сверху вниз.
    /// </summary>
    public static CanvasGraph Legacy(
        IReadOnlyList<WorkflowStep> steps,
        int variableCount)
    {
        // Steps are handled in list order, so a dependency listed later or not listed at all
        // counts as -1 and does not push the step down.
        var level = new Dictionary<string, int>();
        var rows = new List<List<WorkflowStep>>();
        foreach (var step in steps)
        {
            // A step depending on steps in rows 0 and 2 goes to row 3.
            var deepest = step.DependsOn.Aggregate(0, (deepest, id) => Math.Max(deepest, level.GetValueOrDefault(id, -1) + 1));
            level[step.Id] = deepest;
            while (rows.Count <= deepest) rows.Add([]);
            rows[deepest].Add(step);
        }
        var stripWidth = StripWidth(Math.Max(1, rows.Count == 0 ? 0 : rows.Max(row => row.Count)));
        // The entry and result nodes are centred single nodes, and step rows are drawn one row
        // lower so that row 0 stays free for the entry.
        var column = (stripWidth - CanvasMetrics.NodeSize.Width) / 2;
        var nodes = new List<CanvasNode>
        {
            new(EntryId, "Входные данные", "Вход", $"Полей запуска: {variableCount}", "doc.text", CanvasTone.Input, new(column, CanvasMetrics.Padding)),
        };
        // This is the vertical pitch; the result sits at row rows.Count + 1, one pitch below the
        // last step row.
        var row = CanvasMetrics.NodeSize.Height + CanvasMetrics.RowGap;
        for (var index = 0; index < rows.Count; index++)
        {
            var members = rows[index];
            for (var position = 0; position < members.Count; position++)
            {
                var step = members[position];
                // The summary and title prefer the raw JSON prompt and title, falling back to
                // Formulation and the id.
                var request = Json.Str(Json.At(step.Raw, "prompt")) ?? step.Formulation;
                nodes.Add(new(
                    step.Id,
                    Json.Str(Json.At(step.Raw, "title")) ?? step.Id,
                    step.SchemaLabel,
                    request.Replace("\n", " ", StringComparison.Ordinal),
                    StepSymbol(step.Type),
                    StepTone(step.Type),
                    Origin(position, members.Count, index + 1, stripWidth)));
            }
        }
        nodes.Add(new(
            ResultId,
            "Результат сценария",
            "Итог",
            "Завершение сценария",
            "checkmark.rectangle",
            CanvasTone.Result,
            new(column, CanvasMetrics.Padding + (rows.Count + 1) * row)) { IsInspectable = false });

        var ids = steps.Select(step => step.Id).ToHashSet();
        var outputs = steps.SelectMany(step => step.DependsOn).ToHashSet();
        var edges = new List<CanvasEdge>();
        foreach (var step in steps)
        {
            // A step whose dependencies all name unknown ids gets no incoming edge.
            var sources = step.DependsOn.Count == 0
                ? new[] { EntryId }
                : step.DependsOn.Where(ids.Contains);
            edges.AddRange(sources.Select(source => new CanvasEdge($"{source}:{step.Id}", source, step.Id)));
        }
        // Steps that no other step depends on feed the result node.
        edges.AddRange(steps.Where(step => !outputs.Contains(step.Id)).Select(step => new CanvasEdge($"{step.Id}:{ResultId}", step.Id, ResultId)));
        // With no steps at all, one edge still joins the entry to the result.
        if (steps.Count == 0) edges.Add(new("empty", EntryId, ResultId));
        return new() { Nodes = nodes, Edges = edges };
    }

    /// <summary>
    /// Input and document share a symbol but not a tone; unknown types fall back to the checklist
    /// symbol and the Step tone.
    /// </summary>
    public static string StepSymbol(string stepType) => stepType switch
    {
        "input" or "document" => "doc.text",
        "research" => "magnifyingglass",
        "analysis" => "cpu",
        "media" => "photo",
        "code" => "chevron.left.forwardslash.chevron.right",
        "action" => "bolt",
        "branch" => "arrow.triangle.branch",
        _ => "checklist"
    };

    public static CanvasTone StepTone(string stepType) => stepType switch
    {
        "input" => CanvasTone.Input,
        "research" or "document" or "action" => CanvasTone.Action,
        "branch" => CanvasTone.Branch,
        "result" => CanvasTone.Result,
        _ => CanvasTone.Step
    };
}
