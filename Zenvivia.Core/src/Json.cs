using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvivia.Core;

/// <summary>
/// Собирает и разбирает base64url-представление байтов без дополнения <c>=</c>.
/// </summary>
public static class Base64Url
{
    /// <summary>Представляет байты в безопасном для URL наборе символов без дополнения.</summary>
    public static string Encode(ReadOnlySpan<byte> bytes)
        => Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>
    /// Разбирает входной текст, восстанавливая опущенные символы дополнения. Возвращает
    /// <c>null</c> для некорректной длины или символов.
    /// </summary>
    public static byte[]? Decode(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        // Padding is added back to a multiple of four, so length 6 gets "==". A length of 5 gets
        // "===", which FromBase64String rejects, so the result is null.
        base64 += new string('=', (4 - base64.Length % 4) % 4);

        try
        {
            return Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}

/// <summary>
/// Разбирает тела ответов сервера в узлы JSON и предоставляет методы расширения для безопасного
/// чтения типизированных значений. Вместо исключения при неподходящем теле или типе методы
/// возвращают пустое значение.
/// </summary>
public static class Json
{
    /// <summary>Разбирает переданные байты; для пустых данных и не JSON возвращает <c>null</c>.</summary>
    public static JsonNode? Parse(ReadOnlySpan<byte> data)
    {
        // An empty span returns null without calling the parser.
        if (data.IsEmpty)
        {
            return null;
        }

        try
        {
            return JsonNode.Parse(data);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Текстовый вариант разбора; для не JSON возвращает <c>null</c>.</summary>
    public static JsonNode? Parse(string text)
    {
        try
        {
            // Empty text throws JsonException here and also ends as null.
            return JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Возвращает дочерний элемент объекта по ключу или <c>null</c> для всех других типов.</summary>
    public static JsonNode? At(this JsonNode? node, string key) => (node as JsonObject)?[key];

    /// <summary>Читает текст из литерала; возвращает <c>null</c> для пустоты, объекта, массива или числа.</summary>
    public static string? Str(this JsonNode? node)
        => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>Вариант <see cref="Str"/>, возвращающий <c>null</c> и для пустой строки.</summary>
    public static string? NonEmpty(this JsonNode? node)
        => Str(node) is { Length: > 0 } text ? text : null;

    /// <summary>Возвращает логическое значение только тогда, когда это литерал точного типа; строковые представления игнорируются.</summary>
    public static bool? Bool(this JsonNode? node)
        => node is JsonValue value && value.TryGetValue<bool>(out var flag) ? flag : null;

    /// <summary>Получает 64-битное целое из числовых узлов с нулевой дробной частью.</summary>
    public static long? Int(this JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }

        // A literal such as 42.0 fails this integer read and goes on to the double check below.
        if (value.TryGetValue<long>(out var integer))
        {
            return integer;
        }

        // Дробная запись вроде 42.0 принимается, если дробная часть нулевая,
        // а число достаточно мало, чтобы точно представлять целое.
        if (value.TryGetValue<double>(out var real) && Math.Abs(real % 1) == 0 && Math.Abs(real) < 9e15)
        {
            // The 9e15 bound keeps values under 2^53, where a double holds every integer exactly.
            // So 42.0 gives 42, while 42.5 and 1e16 give null.
            return (long)real;
        }

        return null;
    }

    /// <summary>Читает любое число как дробное; возвращает <c>null</c> в противном случае.</summary>
    public static double? Double(this JsonNode? node)
        => node is JsonValue value && value.TryGetValue<double>(out var real) ? real : null;

    /// <summary>Возвращает копию элементов массива или пустой список, если значение не является массивом.</summary>
    public static IReadOnlyList<JsonNode?> Arr(this JsonNode? node)
        => node is JsonArray array ? [.. array] : [];

    /// <summary>Возвращает true, только если узел является JSON-массивом, независимо от его содержимого.</summary>
    public static bool IsArray(this JsonNode? node) => node is JsonArray;

    /// <summary>Возвращает пары ключ-значение объекта или пустую последовательность для любого типа, не являющегося объектом.</summary>
    public static IEnumerable<KeyValuePair<string, JsonNode?>> Obj(this JsonNode? node)
        => node as JsonObject ?? [];

    /// <summary>
    /// Возвращает идентификатор, который сервер может представлять либо текстом, либо целым числом.
    /// </summary>
    public static string? Id(this JsonNode? node)
        => node.NonEmpty() ?? node.Int()?.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Сериализует узел в байты UTF-8; для отсутствующего узла возвращает литерал <c>null</c>.
    /// </summary>
    public static byte[] Serialize(JsonNode? node)
        => node is null ? "null"u8.ToArray() : JsonSerializer.SerializeToUtf8Bytes(node);
}
