/*
 * WorkflowGraph wraps a JSON document that holds "nodes", "edges" and "stickies" arrays, and
 * builds typed views from Raw again on every read. Edits return a new graph through Setting, which
 * uses a with expression, so several edits can be chained. Edges keeps only links whose endpoints
 * name existing nodes. Links and the link edits work on every raw edge that WorkflowLink.FromRaw
 * accepts. ConnectionError, together with the Reaches cycle search, is the check that exists for a
 * proposed link; Add(link) and UpdateLink do not call it themselves. StickyColors maps each note
 * colour to a display label and a numeric colour value.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

public sealed record WorkflowGraph : RawRecord
{
    public WorkflowGraph(JsonNode raw) : base(raw) { }

    /// <summary>
    /// Produces a lowercase, hyphenated GUID string ("D" format).
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("D").ToLowerInvariant();

    /// <summary>
    /// Only the "nodes" field is checked; edges and stickies can be missing and then read as empty
    /// lists.
    /// </summary>
    public static WorkflowGraph? FromJson(JsonNode json) =>
        Json.IsArray(Json.At(json, "nodes")) ? new(json) : null;

    // Linked paths are stored as a flow graph. Nodes and every branch keep authored order.
    public IReadOnlyList<WorkflowNode> Nodes
    {
        get => [.. Json.Arr(Json.At(Raw, "nodes")).Select(item => new WorkflowNode(item))];
        init => Raw = With("nodes", JsonSupport.ToJsonArray(value.Select(node => node.Raw)));
    }

    // Links live beside nodes so every visual connection can be drawn or edited directly.
    public IReadOnlyList<WorkflowEdge> Edges
    {
        get
        {
            // The node id set is built once per read. An edge is skipped if its source or target
            // is not an identifier or names no existing node, and a missing port reads as "out".
            var ids = Nodes.Select(node => node.Id).ToHashSet();
            return Json.Arr(Json.At(Raw, "edges")).Select(edge =>
            {
                var source = JsonSupport.Identifier(Json.At(edge, "source"));
                var target = JsonSupport.Identifier(Json.At(edge, "target"));
                return source is null || target is null || !ids.Contains(source) || !ids.Contains(target)
                    ? null
                    : new WorkflowEdge(source, target, Json.Str(Json.At(edge, "port")) ?? "out");
            }).OfType<WorkflowEdge>().ToList();
        }
    }

    private IReadOnlyList<JsonNode> RawNodes => Json.Arr(Json.At(Raw, "nodes"));
    private IReadOnlyList<JsonNode> RawEdges => Json.Arr(Json.At(Raw, "edges"));

    /// <summary>
    /// Replaces one top-level array and returns a copy, so calls chain. Remove uses this to set
    /// nodes and then edges on the result.
    /// </summary>
    private WorkflowGraph Setting(string key, IEnumerable<JsonNode?> items) =>
        this with { Raw = With(key, JsonSupport.ToJsonArray(items)) };

    public WorkflowNode? Node(string id) => Nodes.FirstOrDefault(node => node.Id == id);
    public IReadOnlyList<string> Dependencies(string id)
    {
        // Duplicate edges from the same source collapse in the set. Titles follow the node order,
        // not the edge order, and links to missing nodes are ignored because Edges is used.
        var sources = Edges.Where(edge => edge.Target == id).Select(edge => edge.Source).ToHashSet();
        return [.. Nodes.Where(node => sources.Contains(node.Id)).Select(node => node.DisplayTitle)];
    }

    /// <summary>
    /// Unlike Edges, this does not check that endpoints exist, so a link whose node is gone still
    /// appears here if FromRaw accepts it.
    /// </summary>
    public IReadOnlyList<WorkflowLink> Links => [.. RawEdges.Select(WorkflowLink.FromRaw).OfType<WorkflowLink>()];
    public WorkflowLink? Link(string key) => Links.FirstOrDefault(link => link.Key == key);

    /// <summary>
    /// For example, condition branches with ids "a", "" and "b" give ["a", "b", "else"]. Any other
    /// kind has the single port "out".
    /// </summary>
    public IReadOnlyList<string> Ports(WorkflowNode node) => node.Kind == "condition"
        ? [.. node.Branches.Select(branch => branch.Id).Where(id => id.Length > 0), "else"]
        : ["out"];

    /// <summary>
    /// Non-condition nodes get an empty label. A branch with a blank label falls back to its
    /// 1-based position, so the second branch gives "Условие 2". An unknown port is returned
    /// unchanged.
    /// </summary>
    public string PortLabel(string port, WorkflowNode node)
    {
        if (node.Kind != "condition") return "";
        if (port == "else") return "В остальных случаях";
        for (var index = 0; index < node.Branches.Count; index++)
        {
            if (node.Branches[index].Id != port) continue;
            var label = node.Branches[index].Label.Trim();
            return label.Length == 0 ? $"Условие {index + 1}" : label;
        }
        return port;
    }

    /// <summary>
    /// Picks the first port with no outgoing link. For example, with ports [a, else] and a link on
    /// a, the result is else. If every port is taken, the first port is reused. "out" is reached
    /// only if Ports is empty, which Ports never returns.
    /// </summary>
    public string AvailablePort(WorkflowNode node)
    {
        var ports = Ports(node);
        var taken = Links.Where(link => link.Source == node.Id).Select(link => link.Port).ToHashSet();
        return ports.FirstOrDefault(port => !taken.Contains(port)) ?? ports.FirstOrDefault() ?? "out";
    }

    /// <summary>
    /// Ids must be non-empty and unique. Add returns the same instance when this check fails.
    /// </summary>
    public bool CanAdd(WorkflowNode node) => node.Id.Length > 0 && Node(node.Id) is null;

    public WorkflowGraph Add(WorkflowNode node) => CanAdd(node)
        ? Setting("nodes", [.. RawNodes, node.Raw])
        : this;

    // The last node in authored order that has no outgoing links.
    public WorkflowNode? TerminalNode
    {
        get
        {
            // Because Links is used, a link that points to a deleted node still counts as
            // outgoing.
            var sources = Links.Select(link => link.Source).ToHashSet();
            return Nodes.LastOrDefault(node => !sources.Contains(node.Id));
        }
    }

    public WorkflowGraph Remove(IEnumerable<string> nodeIds)
    {
        var ids = nodeIds.ToHashSet();
        // Start nodes are kept even when requested. Edges touching any removed node are dropped in
        // the same step, so no dangling edges are left behind.
        var removable = Nodes.Where(node => ids.Contains(node.Id) && node.Kind != "start").Select(node => node.Id).ToHashSet();
        return removable.Count == 0
            ? this
            : Setting("nodes", RawNodes.Where(node => !removable.Contains(JsonSupport.Identifier(Json.At(node, "id")) ?? "")))
                .Setting("edges", RawEdges.Where(edge =>
                    !removable.Contains(JsonSupport.Identifier(Json.At(edge, "source")) ?? "") &&
                    !removable.Contains(JsonSupport.Identifier(Json.At(edge, "target")) ?? "")));
    }

    /// <summary>
    /// Only nodes listed in origins get a new position object, and all other nodes are kept
    /// unchanged.
    /// </summary>
    public WorkflowGraph Place(IReadOnlyDictionary<string, CanvasPoint> origins)
    {
        if (origins.Count == 0) return this;
        return Setting("nodes", RawNodes.Select(node =>
        {
            var id = JsonSupport.Identifier(Json.At(node, "id"));
            if (id is null || !origins.TryGetValue(id, out var origin)) return node;
            return JsonSupport.Setting(node, "position", new JsonObject { ["x"] = origin.X, ["y"] = origin.Y });
        }));
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure message wins; null means the link is
    /// allowed. The ignoring key leaves out the link being rerouted, so it is not counted against
    /// itself for cycles, duplicates, taken branch ports or the limit of 20 outgoing links. A link
    /// source→target closes a loop when target can already reach source.
    /// </summary>
    public string? ConnectionError(string source, string port, string target, string? ignoring = null)
    {
        if (Node(source) is not { } origin || Node(target) is not { } destination)
            return "Один из шагов больше не существует.";
        var existing = Links.Where(link => link.Key != ignoring).ToList();
        if (source == target || Reaches(target, source, existing)) return "Маршрут замыкается: эта связь создаст цикл.";
        if (destination.Kind == "start") return "У шага «Начало» не может быть входящих связей.";
        if (!Ports(origin).Contains(port)) return "У этого шага нет такого выхода.";
        var outgoing = existing.Where(link => link.Source == source).ToList();
        if (outgoing.Any(link => link.Target == target && link.Port == port)) return "Эта связь уже существует.";
        if (origin.Kind == "condition" && outgoing.Any(link => link.Port == port))
            return "Этот выход ветвления уже соединён. Сначала удалите его связь.";
        return outgoing.Count >= 20 ? WorkflowConnectionError.TooMany : null;
    }

    private static bool Reaches(string start, string goal, List<WorkflowLink> links)
    {
        // This is an iterative depth-first search. The seen set makes nodes shared by several
        // paths get visited once, and it stops at the first match.
        var seen = new HashSet<string> { start };
        var pending = new Stack<string>([start]);
        while (pending.TryPop(out var identifier))
        {
            if (identifier == goal) return true;
            foreach (var link in links.Where(link => link.Source == identifier))
                if (seen.Add(link.Target)) pending.Push(link.Target);
        }
        return false;
    }

    /// <summary>
    /// Appends the link without any validation.
    /// </summary>
    public WorkflowGraph Add(WorkflowLink link) => Setting("edges", [.. RawEdges, link.Raw]);

    /// <summary>
    /// All edges with this key are removed. Edges that FromRaw rejects have a null key and are
    /// always kept.
    /// </summary>
    public WorkflowGraph RemoveLink(string key) => Setting("edges",
        RawEdges.Where(edge => WorkflowLink.FromRaw(edge)?.Key != key));

    /// <summary>
    /// A null argument leaves that field alone. Every edge with the key is changed, and the new
    /// values are not validated.
    /// </summary>
    public WorkflowGraph UpdateLink(string key, string? source = null, string? target = null, string? port = null) => Setting("edges",
        RawEdges.Select(edge =>
        {
            if (WorkflowLink.FromRaw(edge)?.Key != key) return edge;
            var updated = edge;
            if (source is not null) updated = JsonSupport.Setting(updated, "source", JsonValue.Create(source));
            if (target is not null) updated = JsonSupport.Setting(updated, "target", JsonValue.Create(target));
            if (port is not null) updated = JsonSupport.Setting(updated, "port", JsonValue.Create(port));
            return updated;
        }));

    // Retargeting a node can remove output ports. Links leaving removed ports are dropped.
    public WorkflowGraph DropLinksOfMissingPorts(string nodeId)
    {
        // An unknown node id returns the same instance. Kept edges are those FromRaw rejects,
        // those from other nodes, and those whose port still exists.
        if (Node(nodeId) is not { } node) return this;
        var ports = Ports(node).ToHashSet();
        return Setting("edges", RawEdges.Where(edge =>
            WorkflowLink.FromRaw(edge) is not
            {
                Source: var source,
                Port: var port
            } || source != nodeId || ports.Contains(port)));
    }

    // Visual notes are stored in the flow document beside nodes and links.
    public IReadOnlyList<WorkflowSticky> Stickies
    {
        // Entries without an id are skipped by FromRaw.
        get => [.. Json.Arr(Json.At(Raw, "stickies")).Select(WorkflowSticky.FromRaw).OfType<WorkflowSticky>()];
        init => Raw = With("stickies", JsonSupport.ToJsonArray(value.Select(sticky => sticky.Raw)));
    }
}

public static class StickyColors
{
    /// <summary>
    /// The list is in the enum's declaration order.
    /// </summary>
    public static IReadOnlyList<StickyColor> All { get; } = Enum.GetValues<StickyColor>();
    /// <summary>
    /// The default arm covers the last colour and any undefined enum value.
    /// </summary>
    public static string Label(this StickyColor color) => color switch
    {
        StickyColor.Yellow => "Жёлтый",
        StickyColor.Rose => "Розовый",
        StickyColor.Peach => "Персиковый",
        StickyColor.Mint => "Мятный",
        StickyColor.Blue => "Голубой",
        _ => "Сиреневый"
    };

    /// <summary>
    /// Uses the same fallback arm as Label.
    /// </summary>
    public static uint Hex(this StickyColor color) => color switch
    {
        StickyColor.Yellow => 0xFFE479,
        StickyColor.Rose => 0xFFB4C8,
        StickyColor.Peach => 0xFFC493,
        StickyColor.Mint => 0xACE9C5,
        StickyColor.Blue => 0xAEDBFF,
        _ => 0xCEBDFF
    };
}
