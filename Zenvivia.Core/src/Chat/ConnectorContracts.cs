/*
 * Provides the value-equality building blocks and small parsing helpers that the chat layer
 * shares. ValueList wraps an array so that lists compare and hash by their contents. ValueList and
 * JsonContent switch to deep JSON comparison when the elements are JsonNode values. RawValues maps
 * enum members to and from snake_case wire names, using tables built once per enum type.
 * JsonReading and TextRules turn loosely typed JSON nodes and strings into checked values, and
 * return null instead of throwing when a value is absent or unusable.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>
/// Wraps a JsonNode that may be null so it can sit in records and compare by JSON content rather
/// than by reference; two wrappers over separately parsed but identical documents are equal.
/// </summary>
internal readonly struct JsonContent : IEquatable<JsonContent> {
    public JsonNode? Node { get; }
    public JsonContent(JsonNode? node) => Node = node;

    public bool Equals(JsonContent other) =>
        JsonNode.DeepEquals(Node, other.Node);

    public override bool Equals(object? obj) =>
        obj is JsonContent other && Equals(other);

    public override int GetHashCode() =>
        JsonContentComparer.Instance.GetHashCode(Node);
}

/// <summary>
/// The attribute lets a collection expression such as [a, b] that targets ValueList&lt;T&gt; be
/// built through ValueList.Create, which reuses Empty when there are no items.
/// </summary>
[CollectionBuilder(typeof(ValueList), nameof(ValueList.Create))]
public sealed class ValueList<T> : IReadOnlyList<T>, IEquatable<ValueList<T>> {
    public static readonly ValueList<T> Empty = new([]);
    /// <summary>
    /// Chosen once per T: any T that is JsonNode or derives from it compares by deep JSON equality,
    /// and other types use their default comparer.
    /// </summary>
    private static readonly IEqualityComparer<T> Comparer =
        typeof(JsonNode).IsAssignableFrom(typeof(T))
            ? (IEqualityComparer<T>)(IEqualityComparer<JsonNode?>)JsonContentComparer.Instance
            : EqualityComparer<T>.Default;
    private readonly T[] items;
    internal ValueList(T[] items) => this.items = items;
    public int Count => items.Length;
    public T this[int index] => items[index];
    public IEnumerator<T> GetEnumerator() =>
        ((IEnumerable<T>)items).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() =>
        items.GetEnumerator();

    /// <summary>
    /// Two lists are equal when they hold the same count and each pair of elements matches under
    /// Comparer; a null argument is never equal.
    /// </summary>
    public bool Equals(ValueList<T>? other) =>
        other is not null && (ReferenceEquals(this, other) ||
            items.AsSpan().SequenceEqual(other.items, Comparer));

    public override bool Equals(object? obj) => Equals(obj as ValueList<T>);

    /// <summary>
    /// The count is mixed in first and null elements contribute 0, so lists that differ only in
    /// length or in where their nulls sit tend to hash apart.
    /// </summary>
    public override int GetHashCode() {
        var hash = new HashCode();
        hash.Add(items.Length);
        foreach (var item in items) hash.Add(item is null ? 0 : Comparer.GetHashCode(item));
        return hash.ToHashCode();
    }
}

public static class ValueList {
    public static ValueList<T> Create<T>(ReadOnlySpan<T> items) =>
        items.IsEmpty ? ValueList<T>.Empty : new(items.ToArray());

    public static ValueList<T> Create<T>() => ValueList<T>.Empty;

    /// <summary>
    /// A null sequence gives null, an existing ValueList is returned as is without copying, and
    /// anything else is copied into a new array.
    /// </summary>
    [return: NotNullIfNotNull(nameof(items))]
    public static ValueList<T>? From<T>(IEnumerable<T>? items) =>
        items is null ? null :
        items is ValueList<T> list ? list :
        Create<T>(items.ToArray());

    /// <summary>
    /// Converts each row through From, so rows that are already ValueList instances are reused.
    /// </summary>
    public static ValueList<ValueList<T>> Nested<T>(
        IEnumerable<IReadOnlyList<T>> rows) =>
        Create<ValueList<T>>([.. rows.Select(row => From<T>(row))]);
}

internal sealed class JsonContentComparer : IEqualityComparer<JsonNode?> {
    public static readonly JsonContentComparer Instance = new();
    public bool Equals(JsonNode? x, JsonNode? y) => JsonNode.DeepEquals(x, y);
    /// <summary>
    /// The hash depends only on the node's value kind, such as string or number, plus one so a
    /// non-null node never shares 0 with null; deep-equal nodes always share a kind, which keeps
    /// this consistent with Equals.
    /// </summary>
    public int GetHashCode(JsonNode? node) =>
        node is null ? 0 : (int)node.GetValueKind() + 1;
}

internal static class RawValues {
    /// <summary>
    /// Looks the name up in a dictionary, so a value that is not a declared member of T throws
    /// instead of being formatted as a number.
    /// </summary>
    public static string RawValue<T>(this T value) where T : struct, Enum =>
        Table<T>.Names[value];

    /// <summary>
    /// Matching is ordinal and case-sensitive: "read_only" maps back, but "Read_Only" yields null.
    /// </summary>
    public static T? Parse<T>(string? raw) where T : struct, Enum =>
        raw is not null && Table<T>.Values.TryGetValue(raw, out var value)
            ? value
            : null;

    private static class Table<T> where T : struct, Enum {
        public static readonly Dictionary<T, string> Names =
            Enum.GetValues<T>().ToDictionary(value => value,
                value => SnakeCase(value.ToString()));
        public static readonly Dictionary<string, T> Values =
            Names.ToDictionary(pair => pair.Value, pair => pair.Key,
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Puts an underscore before each uppercase letter except the first character, then lowercases
    /// everything: "ReadOnly" becomes "read_only", and "URL" becomes "u_r_l".
    /// </summary>
    private static string SnakeCase(string name) {
        var output = new StringBuilder(name.Length + 4);
        foreach (var value in name) {
            if (char.IsUpper(value) && output.Length > 0) output.Append('_');
            output.Append(char.ToLowerInvariant(value));
        }
        return output.ToString();
    }
}

internal static class JsonReading {
    /// <summary>
    /// Whitespace here follows string.IsNullOrWhiteSpace, which also counts line breaks, unlike
    /// TextRules.IsSpace.
    /// </summary>
    public static string? NonBlank(this JsonNode? node) {
        var value = Json.Str(node);
        return value is null || string.IsNullOrWhiteSpace(value) ? null : value;
    }

    public static bool Has(this JsonNode? node, string key) =>
        node is JsonObject obj && obj.ContainsKey(key);

    public static bool IsObject(this JsonNode? node) => node is JsonObject;

    /// <summary>
    /// Gives null for anything but an array; array items for which Json.Str gives null are dropped,
    /// so the result may be shorter than the array.
    /// </summary>
    public static IReadOnlyList<string>? Strings(this JsonNode? node) =>
        node is JsonArray array
            ? [.. array.Select(item => Json.Str(item)).OfType<string>()]
            : null;

    public static double? Finite(this JsonNode? node) =>
        Json.Double(node) is { } value && double.IsFinite(value) ? value : null;

    /// <summary>
    /// Only positive finite values count; 1.5 seconds becomes 1500 milliseconds before conversion.
    /// </summary>
    public static DateTimeOffset? EpochSeconds(this JsonNode? node) =>
        node.Finite() is > 0 and { } seconds
            ? Moment(seconds * 1000)
            : null;

    public static DateTimeOffset? EpochMilliseconds(this JsonNode? node) =>
        node.Finite() is > 0 and { } milliseconds ? Moment(milliseconds) : null;

    /// <summary>
    /// A deep clone has no parent, so it can be attached under another JSON object without
    /// detaching the source node.
    /// </summary>
    public static JsonNode? Detached(this JsonNode? node) => node?.DeepClone();

    /// <summary>
    /// Values at or past the span that DateTimeOffset can represent are clamped to MaxValue instead
    /// of letting AddMilliseconds throw.
    /// </summary>
    private static DateTimeOffset Moment(double milliseconds) {
        var forwardLimit = (DateTimeOffset.MaxValue - DateTimeOffset.UnixEpoch)
            .TotalMilliseconds;
        return milliseconds >= forwardLimit
            ? DateTimeOffset.MaxValue
            : DateTimeOffset.UnixEpoch.AddMilliseconds(milliseconds);
    }
}

internal static class TextRules {
    /// <summary>
    /// Only tab and Unicode space separators count; TrimSpaces keeps line breaks and other control
    /// characters, and they make IsBlank false.
    /// </summary>
    public static bool IsSpace(char value) =>
        value == '\t' || char.GetUnicodeCategory(value) ==
            UnicodeCategory.SpaceSeparator;

    public static string TrimSpaces(this string text) {
        var start = 0;
        var end = text.Length;
        while (start < end && IsSpace(text[start])) start++;
        while (end > start && IsSpace(text[end - 1])) end--;
        // Returns the same string instance when nothing is trimmed, which avoids a copy.
        return start == 0 && end == text.Length
            ? text
            : text[start..end];
    }

    /// <summary>
    /// An empty string counts as blank.
    /// </summary>
    public static bool IsBlank(this string text) {
        foreach (var value in text) if (!IsSpace(value)) return false;
        return true;
    }
}
