/*
 * Extension helpers for reading and building System.Text.Json nodes: readers turn missing or
 * unusable values into null or skip them, and writers return fresh objects and arrays instead of
 * changing their input.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

public static class JsonSupport
{
    public static string? NonBlank(this JsonNode? node)
    {
        var value = node.Str();
        return value is null || string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// An identifier may be a non-blank string or an integer; the integer is formatted with
    /// invariant culture, so 42 becomes "42" whatever the current culture.
    /// </summary>
    public static string? Identifier(this JsonNode? node) =>
        node.NonBlank() ?? node.Int()?.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static bool IsObject(this JsonNode? node) => node is JsonObject;
    public static bool Has(this JsonNode? node, string key) => node is JsonObject value && value.ContainsKey(key);

    public static IReadOnlyList<string>? Strings(this JsonNode? node) =>
        node is not JsonArray values ? null : [.. values.Select(item => item.Str()).OfType<string>()];

    public static IReadOnlyList<string> NonEmptyStrings(this JsonNode node) =>
        [.. node.Arr().Select(item => item.NonBlank()).OfType<string>()];

    public static IReadOnlyList<string> Identifiers(this JsonNode node) =>
        [.. node.Arr().Select(item => item.Identifier()).OfType<string>()];

    public static double? Number(this JsonNode? node) =>
        node.Double() is var value && value is not null && double.IsFinite(value.Value) ? value : null;

    public static DateTimeOffset? Timestamp(this JsonNode? node) => Chat.JsonReading.EpochSeconds(node);

    /// <summary>
    /// Works on a deep clone, or a new object when the node is not an object. Removing the key
    /// first means a null value leaves the key absent. A value that already has a parent is cloned,
    /// because a JSON node can belong to only one parent.
    /// </summary>
    public static JsonObject Setting(this JsonNode? node, string key, JsonNode? value)
    {
        var copy = node is JsonObject source ? (JsonObject)source.DeepClone() : new JsonObject();
        copy.Remove(key);
        if (value is not null)
            copy[key] = value.Parent is null ? value : value.DeepClone();
        return copy;
    }

    public static JsonObject SettingNull(this JsonNode? node, string key)
    {
        // Setting with null drops the key; assigning null afterwards puts it back as an explicit
        // JSON null.
        var copy = node.Setting(key, null);
        copy[key] = null;
        return copy;
    }

    public static JsonArray ToJson(this IEnumerable<string> items)
    {
        var result = new JsonArray();
        foreach (var item in items.Select(item => JsonValue.Create(item)))
            result.Add(item);
        return result;
    }

    public static JsonArray ToJsonArray(this IEnumerable<JsonNode?> items)
    {
        var result = new JsonArray();
        // Items are cloned so the new array owns them even if they belong to another tree; null
        // items stay as JSON nulls.
        foreach (var item in items.Select(item => item?.DeepClone()))
            result.Add(item);
        return result;
    }

    public static JsonNode? Copy(this JsonNode? node) => node?.DeepClone();
}
