using System.Text.Json;
using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Customization;

// Отчётная карточка выполнения проверки. Чистое представление поверх
// ответа интерпретатора workflow.run: id → заголовок, обойдённый путь, терминальная ошибка
// workflow_execution_error, книга данных run.result в виде словарей.
// Без Avalonia: адаптер workflow.run разбирает им провода и
// показывает тексты, диалоговый оркестратор — сохраняет одной строкой в историю.
public sealed record WorkflowRunCardNode(
    string Id,
    string Title,
    string? Status,
    string? Branch,
    bool IsOnPath);

public sealed record WorkflowRunFailure(
    string NodeId,
    string Code,
    string Text);

public sealed record WorkflowRunCard
{
    // dotnet workflow.check{.result}.json и docs/workflow-run/v0.result.golden.json: индекс и
    // файл совпадают, коды поэтапные и не мигрирующие, карта порядковых номеров неизменна
    // (v0.3+.1). Совпадение — дело документации: регистр в контракте v0.
    public static IReadOnlyDictionary<string, string> NodeStatusLabels { get; } =
        new Dictionary<string, string>
        {
            ["pending"] = "Ожидает",
            ["running"] = "Выполняется",
            ["awaiting_clarification"] = "Ждёт уточнения",
            ["ok"] = "Выполнен",
            ["failed"] = "Ошибка",
            ["skipped"] = "Пропущен",
            ["cancelled"] = "Отменён",
        };

    private static readonly JsonSerializerOptions Relaxed = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static readonly JsonSerializerOptions Indented = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true,
    };

    private readonly JsonContent result;

    public IReadOnlyList<WorkflowRunCardNode> Nodes
    {
        get;
        init => field = Values.List(value);
    } = Values.Empty<WorkflowRunCardNode>();

    // Словари проверки по докам (run.result.values, полный контракт). Порядок ключей по ordinal:
    // единый с graph_summary (lib-sort-order-01): дифф отчётов не зависит от UI-культуры.
    public IReadOnlyList<KeyValuePair<string, string>> FieldValues
    {
        get;
        init => field = Values.List(value);
    } = Values.Empty<KeyValuePair<string, string>>();

    // Обойдённый путь от стартового id до терминального (порядок хода, начиная со стартового).
    public IReadOnlyList<string> Path
    {
        get;
        init => field = Values.List(value);
    } = Values.Empty<string>();

    public WorkflowRunFailure? Failure { get; init; }

    /// <summary>
    /// Cards built directly default to true, but FromJson treats a missing progress_found as false.
    /// </summary>
    public bool IsProgressFound { get; init; } = true;

    public JsonNode? Result
    {
        get => result.Node;
        init => result = new JsonContent(value);
    }

    // Вход адаптера workflow.run: тело интерпретатора.
    // Нет graph.nodes в теле — нет карточки: нечего рисовать.
    public static WorkflowRunCard? FromJson(JsonNode json)
    {
        if (Json.At(Json.At(json, "graph"), "nodes") is not JsonArray nodes)
        {
            return null;
        }

        var found = Json.Bool(Json.At(json, "progress_found")) ?? false;
        var path = JsonSupport.Strings(Json.At(json, "path")) ?? [];

        var statuses = new Dictionary<string, string?>();
        foreach (var entry in Json.Arr(Json.At(json, "nodes")))
        {
            if (JsonSupport.Identifier(Json.At(entry, "node_id")) is { } status_node)
            {
                // If a node_id appears more than once, the first status listed wins and later ones
                // are ignored.
                statuses.TryAdd(status_node, Json.Str(Json.At(entry, "status")));
            }
        }

        var branches = new Dictionary<string, string?>();
        foreach (var entry in Json.Arr(Json.At(json, "branches")))
        {
            // If a node has several branch entries, only the first is kept.
            if (JsonSupport.Identifier(Json.At(entry, "node_id")) is { } branch_node
                && !branches.ContainsKey(branch_node))
            {
                var port = Json.Str(Json.At(entry, "port")) ?? "";
                var reason = Json.Str(Json.At(entry, "reason")) ?? "";
                // Port "yes" with reason "limit" gives "yes · limit". With an empty reason it
                // gives just "yes". A missing port with reason "limit" gives " · limit".
                branches[branch_node] = reason.Length == 0 ? port : port + " · " + reason;
            }
        }

        var onPath = path.ToHashSet();
        var error = Json.At(json, "error");
        return new WorkflowRunCard
        {
            IsProgressFound = found,
            Path = path,
            Nodes = [.. nodes.Select(node =>
            {
                // Graph nodes without a usable id are skipped here and removed by the OfType
                // filter below.
                if (JsonSupport.Identifier(Json.At(node, "id")) is not { } id)
                {
                    return null;
                }
                return new WorkflowRunCardNode(
                    id,
                    JsonSupport.NonBlank(Json.At(node, "title")) ?? id,
                    found ? statuses.GetValueOrDefault(id) : null,
                    branches.GetValueOrDefault(id),
                    onPath.Contains(id));
            }).OfType<WorkflowRunCardNode>()],

            FieldValues = [.. Json.Obj(Json.At(json, "values"))
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => KeyValuePair.Create(
                    pair.Key,
                    Json.Str(pair.Value) ?? pair.Value?.ToJsonString(Relaxed) ?? "null"))],

            Failure = JsonSupport.Identifier(Json.At(error, "node_id")) is { } node_id
                ? new WorkflowRunFailure(
                    node_id,
                    Json.Str(Json.At(error, "code")) ?? "",
                    Json.Str(Json.At(error, "text")) ?? "")
                : null,

            Result = Json.At(json, "result") is JsonArray { Count: > 0 } book
                ? book.DeepClone()
                : null,
        };
    }

    public string TitleOf(string nodeId)
    {
        return Nodes.FirstOrDefault(node => node.Id == nodeId)?.Title ?? nodeId;
    }

    /// <summary>
    /// A path ["a","b"] with titles "Start" and "End" gives "Start → End". Ids with no matching
    /// node are shown as they are.
    /// </summary>
    public string PathLabel => String.Join(" → ", Path.Select(TitleOf));

    // Книга проверки в человеческом виде: ключи объектов отсортированы по ordinal
    // (единый с Values: одна карточка — один порядок).
    // Null, когда книги нет.
    public string? ResultText
    {
        get
        {
            if (Result is not { } book)
            {
                return null;
            }
            return Sorted(book)?.ToJsonString(Indented);
        }
    }

    /// <summary>
    /// Builds new nodes instead of reordering in place. Leaves are deep-cloned because a
    /// System.Text.Json node that already has a parent cannot be added to another object or array.
    /// Object keys are ordered by ordinal comparison, and array element order is kept.
    /// </summary>
    private static JsonNode? Sorted(JsonNode? node)
    {
        return node switch
        {
            JsonObject obj => new JsonObject(obj
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => KeyValuePair.Create<string, JsonNode?>(pair.Key, Sorted(pair.Value)))),
            JsonArray arr => new JsonArray([.. arr.Select(Sorted).ToArray()]),
            _ => node?.DeepClone(),
        };
    }
}
