/*
 * These records give typed access to a workflow definition that is kept as raw JSON: the
 * variables, the start fields, the condition rules and branches, and the canvas nodes. Each getter
 * reads one key from `Raw` and falls back to a default. Each `init` accessor or `With…` method
 * builds a new `Raw` through `With` or `JsonSupport.Setting`. A node's `config` holds its start
 * fields and branches, and each branch holds its rules. `ScalarText` converts between the text
 * shown in an editor and JSON scalars, and it keeps the stored value when the text comes back
 * unchanged.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

/// <summary>A shared workflow variable.</summary>
public sealed record WorkflowVariable : RawRecord
{
    public WorkflowVariable(JsonNode raw) : base(raw) { }

    public string Name
    {
        get => Json.Str(Json.At(Raw, "name")) ?? "";
        init => Raw = With("name", value);
    }

    public string Label
    {
        get => Json.Str(Json.At(Raw, "label")) ?? "";
        init => Raw = With("label", value);
    }

    public string Description
    {
        get => Json.Str(Json.At(Raw, "description")) ?? "";
        init => Raw = With("description", value);
    }

    /// <summary>
    /// When `type` is blank this falls back to "string". `DefaultText` and `IsRequired` both branch
    /// on this value.
    /// </summary>
    public string Type => JsonSupport.NonBlank(Json.At(Raw, "type")) ?? "string";

    /// <summary>
    /// Changes the type and converts the stored default to fit it, returning a new record. Example:
    /// switching to "list" keeps an array default as a deep copy and turns the text "a, b" into
    /// ["a","b"]. Any other default becomes an empty array.
    /// </summary>
    public WorkflowVariable WithType(string newType)
    {
        var old = Json.At(Raw, "default");
        JsonNode preserved;
        if (newType == "list")
        {
            if (old as JsonArray is { } array)
                preserved = array.DeepClone();
            else if (Json.Str(old) is { } text)
                preserved = JsonSupport.ToJson(ScalarText.List(text));
            else
                preserved = new JsonArray();
        }
        else
        {
            // For a non-list type, a default that reads as a string list is flattened. The list
            // ["a","b"] becomes "a" for "file" and "a, b" for any other type. A default that does
            // not read as a string list is copied as it is.
            var strings = JsonSupport.Strings(old);
            preserved = strings is not null
                ? JsonValue.Create(newType == "file"
                    ? strings.FirstOrDefault() ?? ""
                    : string.Join(", ", strings))!
                : JsonSupport.Copy(old);
        }
        return this with { Raw = JsonSupport.Setting(With("type", newType), "default", preserved) };
    }

    /// <summary>
    /// A list default is shown joined with ", ". Any other default goes through
    /// `ScalarText.Format`.
    /// </summary>
    public string DefaultText
    {
        get
        {
            var strings = JsonSupport.Strings(Json.At(Raw, "default"));
            return strings is not null
                ? string.Join(", ", strings)
                : ScalarText.Format(Json.At(Raw, "default"));
        }
        // This reads `Type` from the current `Raw`, so in a `with` expression the type must
        // already be in `Raw`. For a list, the text "x, ,y" is stored as ["x","y"]. Otherwise
        // `ScalarText.Parse` keeps the previous value's number or boolean kind where it can.
        init => Raw = With(
            "default",
            Type == "list"
                ? JsonSupport.ToJson(ScalarText.List(value))
                : ScalarText.Parse(value, Json.At(Raw, "default")));
    }

    public IReadOnlyList<string> Options
    {
        // Reads "options" first and uses the "enum" key only when "options" gives no string list.
        get =>
            JsonSupport.Strings(Json.At(Raw, "options"))
            ?? JsonSupport.Strings(Json.At(Raw, "enum"))
            ?? [];
        // Writes "options" and passes null for "enum" through `JsonSupport.Setting`, so the
        // fallback key does not linger beside the new list.
        init => Raw = JsonSupport.Setting(With("options", JsonSupport.ToJson(value)), "enum", null);
    }

    public bool IsRequired
    {
        // When "required" gives no boolean, a file variable counts as required and other types do
        // not.
        get => Json.Bool(Json.At(Raw, "required")) ?? Type == "file";
        init => Raw = With("required", value);
    }

    public static IReadOnlyList<(string value, string label)> TypeLabels { get; } =
    [
        ("string", "Текст"),
        ("list", "Список"),
        ("file", "Файл"),
    ];
}

/// <summary>Scalar text formatting and parsing for workflow variables.</summary>
public static class ScalarText
{
    /// <summary>
    /// An integral number is printed through `Int` so it shows without a decimal part. Other
    /// numbers use round-trip "R" formatting with the invariant culture. Null, arrays and objects
    /// give "".
    /// </summary>
    public static string Format(JsonNode? value) => value?.GetValueKind() switch
    {
        JsonValueKind.String => Json.Str(value) ?? "",
        JsonValueKind.Number =>
            Json.Int(value)?.ToString(CultureInfo.InvariantCulture)
            ?? Json.Double(value)?.ToString("R", CultureInfo.InvariantCulture)
            ?? value.ToJsonString(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => "",
    };

    /// <summary>
    /// Turns editor text back into JSON, guided by the kind of the value it replaces.
    /// </summary>
    public static JsonNode? Parse(string text, JsonNode? previous)
    {
        // When the text equals the formatted previous value, the original node is cloned. This
        // keeps its exact kind and representation instead of reparsing it.
        if (previous is not null && text == Format(previous))
            return previous.DeepClone();
        var trimmed = text.Trim();
        switch (previous?.GetValueKind())
        {
            // Only a value that was a number becomes a number again. With previous 3, the text "
            // 4.5 " gives 4.5, while "abc", NaN or Infinity fall through to a string.
            case JsonValueKind.Number
                when trimmed.Length > 0
                && double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                && double.IsFinite(number):
                return JsonValue.Create(number);
            // A boolean is kept only for exact lower-case "true" or "false" after trimming. "True"
            // is stored as text.
            case JsonValueKind.True or JsonValueKind.False when trimmed is "true" or "false":
                return JsonValue.Create(trimmed == "true");
        }
        // The fallback stores the untrimmed text as a string.
        return JsonValue.Create(text);
    }

    /// <summary>
    /// Splits on commas, trims each item and drops empty items. For example, "a, ,b," gives
    /// ["a","b"] and "" gives an empty list, so an item can never contain a comma.
    /// </summary>
    public static IReadOnlyList<string> List(string text)
    {
        var result = new List<string>();
        foreach (var part in text.Split(','))
        {
            var item = part.Trim();
            if (item.Length > 0)
                result.Add(item);
        }
        return result;
    }
}

/// <summary>A field collected when an instance starts.</summary>
public sealed record WorkflowStartField : RawRecord
{
    public WorkflowStartField(JsonNode raw) : base(raw) { }

    public string Key
    {
        get => Json.Str(Json.At(Raw, "key")) ?? "";
        init => Raw = With("key", value);
    }

    public string Label
    {
        get => Json.Str(Json.At(Raw, "label")) ?? "";
        init => Raw = With("label", value);
    }

    public string Hint
    {
        get => Json.Str(Json.At(Raw, "hint")) ?? "";
        init => Raw = With("hint", value);
    }

    public string Type
    {
        // A blank type means "text", which differs from the "string" fallback of
        // `WorkflowVariable`.
        get => JsonSupport.NonBlank(Json.At(Raw, "type")) ?? "text";
        init => Raw = With("type", value);
    }

    public IReadOnlyList<string> Options
    {
        get => JsonSupport.Strings(Json.At(Raw, "options")) ?? [];
        init => Raw = With("options", JsonSupport.ToJson(value));
    }

    public string DefaultText
    {
        get => ScalarText.Format(Json.At(Raw, "default"));
        // Unlike `WorkflowVariable.DefaultText`, this never builds a list. Every value goes
        // through `ScalarText.Parse`.
        init => Raw = With("default", ScalarText.Parse(value, Json.At(Raw, "default")));
    }

    public bool IsRequired
    {
        // Unlike variables, a start field is optional when "required" is missing, whatever its
        // type.
        get => Json.Bool(Json.At(Raw, "required")) ?? false;
        init => Raw = With("required", value);
    }

    public static IReadOnlyList<(string value, string label)> TypeLabels { get; } =
    [
        ("text", "Текст"),
        ("string", "Строка"),
        ("number", "Число"),
        ("file", "Файл"),
        ("select", "Выбор из списка"),
    ];
}

/// <summary>One visual condition.</summary>
public sealed record WorkflowRule : RawRecord
{
    public WorkflowRule(JsonNode raw) : base(raw) { }

    public string Variable
    {
        get => Json.Str(Json.At(Raw, "variable")) ?? "";
        init => Raw = With("variable", value);
    }

    public string RuleOperator
    {
        get => Json.Str(Json.At(Raw, "operator")) ?? "";
        init => Raw = With("operator", value);
    }

    public string Value
    {
        get => ScalarText.Format(Json.At(Raw, "value"));
        // The setter always stores the raw string, while the getter also formats a stored number
        // or boolean.
        init => Raw = With("value", value);
    }

    /// <summary>
    /// A new rule compares with "equals" against an empty value.
    /// </summary>
    public static WorkflowRule New(string variable = "") => new(new JsonObject
    {
        ["variable"] = variable,
        ["operator"] = "equals",
        ["value"] = "",
    });

    /// <summary>
    /// Operators in this set need no comparison value.
    /// </summary>
    public static IReadOnlySet<string> ValuelessOperators { get; } =
        new HashSet<string> { "empty", "not_empty" };

    public static IReadOnlyList<(string value, string label)> OperatorLabels { get; } =
    [
        ("equals", "Равно"),
        ("not_equals", "Не равно"),
        ("contains", "Содержит"),
        ("not_contains", "Не содержит"),
        ("empty", "Пусто"),
        ("not_empty", "Не пусто"),
        ("greater", "Больше"),
        ("less", "Меньше"),
    ];
}

/// <summary>A visual branch on a condition node.</summary>
public sealed record WorkflowBranch : RawRecord
{
    public WorkflowBranch(JsonNode raw) : base(raw) { }

    /// <summary>
    /// This is read-only here; an id is assigned only by `New`.
    /// </summary>
    public string Id => JsonSupport.Identifier(Json.At(Raw, "id")) ?? "";

    public string Label
    {
        get => Json.Str(Json.At(Raw, "label")) ?? "";
        init => Raw = With("label", value);
    }

    public IReadOnlyList<WorkflowRule> Rules
    {
        get
        {
            var result = new List<WorkflowRule>();
            // Items that are not JSON objects are skipped. `Fields` and `Branches` on
            // `WorkflowNode` wrap every item without this check.
            foreach (var item in Json.Arr(Json.At(Raw, "rules")))
                if (JsonSupport.IsObject(item))
                    result.Add(new WorkflowRule(item));
            return result;
        }
        init => Raw = With("rules", JsonSupport.ToJsonArray(value.Select(rule => rule.Raw)));
    }

    public string Join
    {
        get => JsonSupport.NonBlank(Json.At(Raw, "join")) ?? "and";
        init => Raw = With("join", value);
    }

    /// <summary>
    /// `number` only feeds the default label, for example "Условие 2". The id comes from
    /// `WorkflowGraph.NewId`.
    /// </summary>
    public static WorkflowBranch New(int number) => new(new JsonObject
    {
        ["id"] = WorkflowGraph.NewId(),
        ["label"] = $"Условие {number}",
        ["join"] = "and",
        ["rules"] = new JsonArray(),
    });

    public static IReadOnlyList<(string value, string label)> JoinLabels { get; } =
    [
        ("and", "И"),
        ("or", "ИЛИ"),
    ];
}

/// <summary>One node on the process canvas.</summary>
public sealed record WorkflowNode : RawRecord
{
    public WorkflowNode(JsonNode raw) : base(raw) { }

    public string Id => JsonSupport.Identifier(Json.At(Raw, "id")) ?? "";
    public string Kind => Json.Str(Json.At(Raw, "kind")) ?? "";

    public string Title
    {
        get => Json.Str(Json.At(Raw, "title")) ?? "";
        init => Raw = With("title", value);
    }

    /// <summary>
    /// A title made only of whitespace counts as blank, so the node id is shown instead.
    /// </summary>
    public string DisplayTitle => Title.Trim().Length > 0 ? Title : Id;

    public CanvasPoint? Position
    {
        get
        {
            // The position is null unless both "x" and "y" read as numbers.
            var x = JsonSupport.Number(Json.At(Json.At(Raw, "position"), "x"));
            var y = JsonSupport.Number(Json.At(Json.At(Raw, "position"), "y"));
            return x is { } originX && y is { } originY ? new CanvasPoint(originX, originY) : null;
        }
    }

    private JsonNode Config => Json.At(Raw, "config");

    /// <summary>
    /// Replaces one key inside "config" and writes the resulting config back onto the node, leaving
    /// the other config keys in place.
    /// </summary>
    private JsonNode? WithConfig(string key, JsonNode? value) =>
        With("config", JsonSupport.Setting(Config, key, value));

    public IReadOnlyList<WorkflowStartField> Fields
    {
        get
        {
            var result = new List<WorkflowStartField>();
            foreach (var item in Json.Arr(Json.At(Config, "fields")))
                result.Add(new WorkflowStartField(item));
            return result;
        }
        init => Raw = WithConfig("fields", JsonSupport.ToJsonArray(value.Select(item => item.Raw)));
    }

    public string Instruction
    {
        get => Json.Str(Json.At(Config, "instruction")) ?? "";
        init => Raw = WithConfig("instruction", value);
    }

    public IReadOnlyList<WorkflowBranch> Branches
    {
        get
        {
            var result = new List<WorkflowBranch>();
            foreach (var item in Json.Arr(Json.At(Config, "branches")))
                result.Add(new WorkflowBranch(item));
            return result;
        }
        init => Raw = WithConfig("branches", JsonSupport.ToJsonArray(value.Select(branch => branch.Raw)));
    }

    /// <summary>
    /// Reads a config array under any caller-chosen key through `JsonSupport.NonEmptyStrings`.
    /// </summary>
    public IReadOnlyList<string> Resources(string key) =>
        JsonSupport.NonEmptyStrings(Json.At(Config, key));

    /// <summary>
    /// Writes the values as a JSON list under that config key and returns a new node.
    /// </summary>
    public WorkflowNode WithResources(string key, IEnumerable<string> values) =>
        this with { Raw = WithConfig(key, JsonSupport.ToJson(values)) };

    public string KindLabel => Kind switch
    {
        "start" => "Начало",
        "action" => "Действие",
        "condition" => "Ветвление",
        _ => "Шаг",
    };

    /// <summary>
    /// Start and condition nodes show counts. Any other kind, including an unknown one, shows its
    /// instruction text.
    /// </summary>
    public string Summary => Kind switch
    {
        "start" => $"Полей запуска: {Fields.Count}",
        "condition" => $"Веток: {Branches.Count}",
        _ => Instruction,
    };
}

/// <summary>A relation between two canvas nodes.</summary>
public sealed record WorkflowEdge(string Source, string Target, string Port);
