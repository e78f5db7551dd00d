/*
 * Turns a tool call's action name and JSON arguments into one of eight nested request records, and
 * rejects malformed input by throwing ScreenError with code Unsupported and a readable message.
 * Parse dispatches on the action string and pulls typed values from the arguments object through
 * the small static readers below. It also caps text lengths and chord counts from a ScreenLimits
 * budget. Action, Window and Rung then read a parsed request back by matching on its concrete
 * record type.
 */
using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Screen;

/// <summary>
/// Запрос к устройству, распарсенный из вызова инструмента.
///
/// <para>Разбор — здесь, до устройства: модель всегда получает один и тот же короткий разбор
/// или понятный отказ.</para>
/// </summary>
public abstract record ScreenRequest
{
    /// <summary>
    /// The private constructor limits subclasses to the nested records below, so the type switches
    /// in Action, Window and Rung work over a closed set of kinds.
    /// </summary>
    private ScreenRequest()
    {
    }

    /// <summary>Имена действий устройства.</summary>
    public static readonly IReadOnlyList<string> Actions =
    [
        "screen_apps", "screen_describe", "screen_snapshot", "screen_command",
        "screen_press", "screen_set_text", "screen_pointer", "screen_keys",
    ];

    /// <summary>Имя действия на дороге.</summary>
    public string Action => this switch
    {
        Apps => "screen_apps",
        Describe => "screen_describe",
        Snapshot => "screen_snapshot",
        Command => "screen_command",
        Press => "screen_press",
        SetText => "screen_set_text",
        Pointer => "screen_pointer",
        Keyboard => "screen_keys",
        _ => "screen_keys",
    };

    /// <summary>Окно, которое затрагивает запрос, если оно в нём указано.</summary>
    public WindowRef? Window => this switch
    {
        Describe d => d.Request.Window,
        Snapshot s => s.Request.Window,
        Press p => p.Request.Window,
        SetText t => t.Request.Window,
        Pointer p => p.Request.Window,
        Keyboard k => k.Request.Window,
        _ => null,
    };

    /// <summary>Ступень запроса, если она у него есть.</summary>
    public int? Rung => this switch
    {
        Command => 1,
        Press or SetText => 2,
        Pointer or Keyboard => 3,
        _ => null,
    };

    /// <summary>Разбирает вызов инструмента; ошибки разбора — <see cref="ScreenErrorCode.Unsupported"/> с понятным ответом.</summary>
    public static ScreenRequest Parse(string action, JsonNode? arguments, ScreenLimits? limits = null)
    {
        // Callers may omit limits; the standard budget then supplies every length and count cap
        // used below.
        var budget = limits ?? ScreenLimits.Standard;
        // Runs before the action is examined, so even screen_apps and unknown actions fail on
        // null, array or scalar arguments. Past this point the indexer reads below are made on an
        // object.
        if (arguments is not JsonObject) throw new ScreenError(ScreenErrorCode.Unsupported, "Аргументы вызова — не объект JSON.");

        switch (action)
        {
            case "screen_apps":
                return new Apps();
            case "screen_describe":
            {
                // A missing scope falls back to the enum's default value, while a present but
                // unknown string throws inside Choice.
                var scope = Choice<DescribeScope>(arguments, "scope") ?? default;
                ElementToken? root = null;
                // Root is optional, but when it is present it must parse as an element token;
                // otherwise the call is refused rather than the field ignored.
                if (OptionalString(arguments, "root") is { } anchor)
                {
                    if (ElementToken.Parse(anchor) is not { } token) throw new ScreenError(ScreenErrorCode.Unsupported, "Поле root — ссылка на элемент вида e12.");
                    root = token;
                }
                // The query is trimmed first, so a whitespace-only query becomes null. A longer
                // one is passed through ScreenText.Prefix with budget.LabelLength.
                var text = OptionalString(arguments, "query")?.Trim();
                return new Describe(new DescribeRequest(
                    WindowOf(arguments), scope, root, string.IsNullOrEmpty(text) ? null : ScreenText.Prefix(text!, budget.LabelLength)));
            }
            case "screen_snapshot":
            {
                var window = WindowOf(arguments);
                // An absent image flag means true; a present non-boolean throws.
                return new Snapshot(new SnapshotRequest(window, OptionalBool(arguments, "image") ?? true));
            }
            case "screen_press":
            {
                var window = WindowOf(arguments);
                var element = ElementOf(arguments);
                // A missing action uses the ElementAction default.
                var pressAction = Choice<ElementAction>(arguments, "action") ?? default;
                return new Press(new PressRequest(window, element, pressAction));
            }
            case "screen_set_text":
            {
                var body = RequiredString(arguments, "text");
                // The length check comes before window and element are read, so an over-long text
                // is reported even when those fields are also bad. With SetTextLength 1000, a text
                // that ScreenText.Count measures at 1001 is refused.
                if (ScreenText.Count(body) > budget.SetTextLength)
                    throw new ScreenError(ScreenErrorCode.Unsupported, $"Текст длиннее {budget.SetTextLength} знаков: запишите его частями.");
                var window = WindowOf(arguments);
                var element = ElementOf(arguments);
                var text = body;
                // Mode is optional and falls back to the SetTextMode default.
                var mode = Choice<SetTextMode>(arguments, "mode");
                return new SetText(new SetTextRequest(window, element, text, mode ?? default));
            }
            case "screen_command":
            {
                var values = new Dictionary<string, string>(StringComparer.Ordinal);
                // Params may be absent or JSON null, which leaves an empty dictionary; the ordinal
                // comparer makes parameter names case-sensitive.
                if (arguments["params"] is { } nested)
                {
                    if (nested is not JsonObject raw)
                        throw new ScreenError(ScreenErrorCode.Unsupported, "Поле params должно быть объектом со строковыми значениями.");
                    foreach (var (name, value) in raw)
                    {
                        // Every value must be a JSON string; the first non-string value fails the
                        // whole call.
                        if (!ScreenJson.IsString(value))
                            throw new ScreenError(ScreenErrorCode.Unsupported, $"Параметр команды «{name}» должен быть строкой.");
                        values[name] = Json.Str(value) ?? "";
                    }
                }
                // App and name are read after params, so a malformed params object is reported
                // before a missing app or name.
                return new Command(new CommandRequest(RequiredString(arguments, "app"), RequiredString(arguments, "name"), values));
            }
            case "screen_pointer":
            {
                var kind = Choice<PointerKind>(arguments, "kind") ?? default;
                // X and y are required for every kind, including Draw, so a Draw call without x
                // reports the missing field rather than the Draw refusal.
                var point = new ScreenPoint(Number(arguments, "x"), Number(arguments, "y"));
                ScreenPoint? to = null;
                ScreenVector? delta = null;
                switch (kind)
                {
                    case PointerKind.Drag:
                        // Only Drag reads a target point, and both to_x and to_y are then
                        // mandatory.
                        to = new ScreenPoint(Number(arguments, "to_x"), Number(arguments, "to_y"));
                        break;
                    case PointerKind.Scroll:
                    {
                        var dx = OptionalNumber(arguments, "dx") ?? 0;
                        var dy = OptionalNumber(arguments, "dy") ?? 0;
                        // Missing dx or dy counts as 0. At least one must be nonzero, and each
                        // must lie in −50…50: dx 0 with dy −3 passes, dx 60 or both zero is
                        // refused.
                        if ((dx == 0 && dy == 0) || Math.Abs(dx) > 50 || Math.Abs(dy) > 50)
                            throw new ScreenError(ScreenErrorCode.Unsupported, "Для прокрутки нужны dx или dy: число строк от −50 до 50, не ноль.");
                        delta = new ScreenVector(ScreenMath.Rounded(dx), ScreenMath.Rounded(dy));
                        break;
                    }
                    case PointerKind.Draw:
                        // Draw is refused here and pointed to screen_command instead.
                        throw new ScreenError(ScreenErrorCode.Unsupported, "Рисунок передаётся командой draw программы (screen_command), а не действием мыши.");
                }
                // Kinds other than Drag and Scroll keep both to and delta null. The window is read
                // last here, so pointer-field errors surface first.
                return new Pointer(new PointerRequest(WindowOf(arguments), kind, point, to, delta, null));
            }
            case "screen_keys":
            {
                var window = WindowOf(arguments);
                var text = OptionalString(arguments, "text");
                List<string>? keys = null;
                if (arguments["keys"] is { } keysNode)
                {
                    // Keys, when present and not null, must be an array whose elements are all
                    // strings.
                    if (keysNode is not JsonArray tokens)
                        throw new ScreenError(ScreenErrorCode.Unsupported, "Поле keys — список строк вида cmd+s.");
                    var built = new List<string>();
                    foreach (var node in tokens)
                    {
                        if (!ScreenJson.IsString(node)) throw new ScreenError(ScreenErrorCode.Unsupported, "Поле keys — список строк вида cmd+s.");
                        built.Add(Json.Str(node) ?? "");
                    }
                    keys = built;
                }
                // Exactly one of text and keys must be present. An empty text string still counts
                // as present and is refused just below, as is an empty keys array.
                if (text is not null && keys is null)
                {
                    // With TypedTextLength 200, a text that ScreenText.Count measures at 201 is
                    // refused and the caller is steered to screen_set_text.
                    if (text.Length == 0 || ScreenText.Count(text) > budget.TypedTextLength)
                        throw new ScreenError(ScreenErrorCode.Unsupported, $"Текст для набора должен быть непустым и не длиннее {budget.TypedTextLength} знаков. " +
                            "Длинный текст записывайте в поле через screen_set_text.");
                    return new Keyboard(new KeyboardRequest(window, new KeyboardInput.Text(text)));
                }
                if (text is null && keys is not null)
                {
                    // The count must lie between 1 and budget.KeyChords inclusive.
                    if (keys.Count == 0 || keys.Count > budget.KeyChords)
                        throw new ScreenError(ScreenErrorCode.Unsupported, $"В keys должно быть от 1 до {budget.KeyChords} сочетаний.");
                    var chords = new List<KeyChord>(keys.Count);
                    // Every entry must parse as a chord; the first unrecognised one fails the
                    // call, and its echo is cleaned to 40 characters.
                    foreach (var key in keys)
                        chords.Add(KeyChord.Parse(key) ?? throw new ScreenError(ScreenErrorCode.Unsupported, $"Сочетание «{ScreenText.Clean(key, 40)}» не распознано. Пример: cmd+shift+s, return, tab, down."));
                    return new Keyboard(new KeyboardRequest(window, new KeyboardInput.Keys(chords)));
                }
                // Reached when both text and keys are given, or when neither is.
                throw new ScreenError(ScreenErrorCode.Unsupported, "Нужно ровно одно из полей: text или keys.");
            }
            default:
                // The unknown action name is echoed only after ScreenText.Clean with a limit of
                // 60.
                throw new ScreenError(ScreenErrorCode.Unsupported, $"Устройство не умеет действие «{ScreenText.Clean(action, 60)}».");
        }
    }

    /// <summary>Ссылка на окно из обязательного поля window.</summary>
    static WindowRef WindowOf(JsonNode arguments) =>
        WindowRef.Parse(RequiredString(arguments, "window"))
        ?? throw new ScreenError(ScreenErrorCode.Unsupported, "Поле window — ссылка на окно вида w123 из ответа screen_apps.");

    /// <summary>Ссылка на элемент из обязательного поля element.</summary>
    static ElementToken ElementOf(JsonNode arguments) =>
        ElementToken.Parse(RequiredString(arguments, "element"))
        ?? throw new ScreenError(ScreenErrorCode.Unsupported, "Поле element — ссылка на элемент вида e12 из ответа screen_describe.");

    /// <summary>Обязательное строковое поле.</summary>
    static string RequiredString(JsonNode arguments, string name)
    {
        // A missing field, a JSON null and a non-string value all get the same message.
        if (!ScreenJson.IsString(arguments[name])) throw new ScreenError(ScreenErrorCode.Unsupported, $"Нет обязательного поля «{name}» или оно не строка.");
        return Json.Str(arguments[name]) ?? "";
    }

    /// <summary>Необязательное строковое поле или null, если его нет.</summary>
    static string? OptionalString(JsonNode arguments, string name)
    {
        // The indexer yields null both for an absent key and for an explicit JSON null, so both
        // count as not given.
        var node = arguments[name];
        if (node is null) return null;
        if (!ScreenJson.IsString(node)) throw new ScreenError(ScreenErrorCode.Unsupported, $"Поле «{name}» должно быть строкой.");
        return Json.Str(node) ?? "";
    }

    /// <summary>Необязательное логическое поле или null, если его нет.</summary>
    static bool? OptionalBool(JsonNode arguments, string name)
    {
        var node = arguments[name];
        // A JSON null is treated like a missing flag.
        if (node is null) return null;
        if (!ScreenJson.IsBool(node)) throw new ScreenError(ScreenErrorCode.Unsupported, $"Поле «{name}» должно быть true или false.");
        return Json.Bool(node);
    }

    /// <summary>Необязательное числовое поле или null, если его нет.</summary>
    static double? OptionalNumber(JsonNode arguments, string name) =>
        arguments[name] is null ? null : ScreenJson.Number(arguments[name]!) ?? throw new ScreenError(ScreenErrorCode.Unsupported, $"Поле «{name}» должно быть числом.");

    /// <summary>Обязательное числовое поле.</summary>
    static double Number(JsonNode arguments, string name) =>
        OptionalNumber(arguments, name) ?? throw new ScreenError(ScreenErrorCode.Unsupported, $"Нет обязательного поля «{name}» или оно не число.");

    /// <summary>Значение перечисления из необязательного строкового поля или null, если его нет.</summary>
    static T? Choice<T>(JsonNode arguments, string name) where T : struct, Enum
    {
        // Absence gives null, a non-string throws through OptionalString, and an unknown string
        // throws with the list of accepted raw values built from every enum member.
        if (OptionalString(arguments, name) is not { } raw) return null;
        return RawValues.Parse<T>(raw) ?? throw new ScreenError(ScreenErrorCode.Unsupported, $"Поле «{name}» — одно из: {string.Join(", ", Enum.GetValues<T>().Select(RawValues.RawValue))}.");
    }

    /// <summary>
    /// Apps carries no data; each of the other records wraps the typed request that Parse built for
    /// its action.
    /// </summary>
    public sealed record Apps() : ScreenRequest;

    public sealed record Describe(DescribeRequest Request) : ScreenRequest;

    public sealed record Snapshot(SnapshotRequest Request) : ScreenRequest;

    public sealed record Press(PressRequest Request) : ScreenRequest;

    public sealed record SetText(SetTextRequest Request) : ScreenRequest;

    public sealed record Command(CommandRequest Request) : ScreenRequest;

    public sealed record Pointer(PointerRequest Request) : ScreenRequest;

    public sealed record Keyboard(KeyboardRequest Request) : ScreenRequest;
}
