using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvivia.Core;

/// <summary>Уже разобранная ошибка ответа сервера: статус, код и сообщение для человека.</summary>
public sealed record ServerError
{
    public ServerError(int status, string message, string? code = null, string? target = null, JsonNode? body = null)
    {
        Status = status;
        Message = message;
        Code = code;
        Target = target;
        Body = body;
    }

    public int Status { get; init; }

    public string? Code { get; init; }

    public string Message { get; init; }

    public string? Target { get; init; }

    /// <summary>Разобранное тело ответа; в сравнении ошибок не участвует.</summary>
    public JsonNode? Body { get; init; }

    /// <summary>
    /// Разбирает тело ошибки из JSON сервера: <c>detail</c> строкой, объектом
    /// (<c>code</c>/<c>message</c>/<c>detail</c>/<c>target</c>) или массивом ошибок валидации
    /// (строки или объекты с <c>msg</c>), а также корневые <c>code</c>, <c>target</c>,
    /// <c>error</c> (строка вместе с <c>error_description</c> или объект с
    /// <c>code</c>/<c>type</c>/<c>message</c>) и <c>message</c>.
    /// Не JSON и пустые тела дают тексты по статусу (401, 5xx и т.д.).
    /// </summary>
    public static ServerError Parse(int status, ReadOnlySpan<byte> data)
    {
        // Any body that is not valid JSON leaves this null, and so does an empty body, because
        // JsonNode.Parse throws JsonException on empty input. Parsing then skips to the
        // status-based fallback text.
        JsonNode? dto = null;
        try
        {
            dto = JsonNode.Parse(data);
        }
        catch (JsonException)
        {
            // Считаем, что тело не JSON; обойдёмся статусом HTTP.
        }

        string? code = null;
        string? message = null;
        string? target = null;

        // The detail field is read first. Later steps only fill values that are still null, so its
        // code, message and target take priority over the root fields.
        switch ((dto as JsonObject)?["detail"])
        {
            case JsonValue detailText:
                if (detailText.TryGetValue<string>(out var detail))
                {
                    message = detail;
                }

                break;
            case JsonObject detailObject:
                code = CodeText(detailObject["code"]);
                message = NonEmpty(detailObject["message"]) ?? NonEmpty(detailObject["detail"]);
                target = NonEmpty(detailObject["target"]);
                break;
            case JsonArray detailItems:
                // Items may be plain strings or objects with msg, and items with neither are
                // dropped. For example, ["a", {"msg": "b"}] gives "a. b".
                var invalid = detailItems.Select(item => NonEmpty(item)
                                                          ?? NonEmpty((item as JsonObject)?["msg"])).Where(text => text is not null)
                                         .ToList();

                if (invalid.Count > 0)
                {
                    message = string.Join(". ", invalid!);
                }

                break;
        }

        var object_ = dto as JsonObject;
        code ??= CodeText(object_?["code"]);
        target ??= NonEmpty(object_?["target"]);

        switch (object_?["error"])
        {
            // A string error supplies the code only if none was found. Its error_description is
            // used only while the message is still missing.
            case JsonValue errorText when errorText.TryGetValue<string>(out var errorCode):
                code ??= errorCode;
                message ??= NonEmpty(object_?["error_description"]);
                break;
            case JsonObject errorObject:
                // A numeric or string code comes before type, so type is used only when code is
                // absent.
                code ??= CodeText(errorObject["code"]) ?? NonEmpty(errorObject["type"]);
                message ??= NonEmpty(errorObject["message"]);
                break;
        }

        message ??= NonEmpty(object_?["message"]);
        // Trimming turns a message of only spaces into an empty string, and an empty message falls
        // back to the status text.
        message = message?.Trim();

        // Body keeps the parsed node whatever its shape, including an array or a plain value.
        return new ServerError(status, string.IsNullOrEmpty(message) ? FallbackMessage(status) : message!, code, target, dto);
    }

    /// <summary>Непустая строковая ветка JSON или <c>null</c> для всех остальных типов.</summary>
    internal static string? NonEmpty(JsonNode? node)
        => node is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

    /// <summary>
    /// Учитывает строковый код и целый числовой код. Другие типы не дают кода.
    /// </summary>
    private static string? CodeText(JsonNode? node)
    {
        if (NonEmpty(node) is { } text)
        {
            return text;
        }

        // Only whole numbers count, so 4001 becomes "4001" in invariant form. A fractional value
        // such as 1.5 gives no code.
        return node is JsonValue v && v.TryGetValue<long>(out var number) ?
            number.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
    }

    /// <summary>Безопасный текст ошибки без кода, когда тело не содержит сообщения.</summary>
    internal static string FallbackMessage(int status) => status switch
    {
        401 => "Вход истёк. Войдите заново.",
        403 => "Нет доступа.",
        404 => "Не найдено.",
        408 or 504 => "Сервер не ответил вовремя. Повторите попытку.",
        413 => "Файл слишком большой.",
        429 => "Слишком много запросов. Повторите попытку чуть позже.",
        >= 500 => $"Сервер временно недоступен (код {status}). Повторите попытку позже.",
        _ => $"Сервер отклонил запрос (код {status})."
    };

    /// <summary>
    /// Body is left out, so two errors that differ only in body compare equal. The hash uses the
    /// same four fields to stay consistent with Equals.
    /// </summary>
    public bool Equals(ServerError? other)
        => other is not null && Status == other.Status && Code == other.Code && Message == other.Message && Target == other.Target;

    public override int GetHashCode() => HashCode.Combine(Status, Code, Message, Target);
}
