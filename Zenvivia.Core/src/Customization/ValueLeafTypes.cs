/*
 * Immutable value collections compared by content: Values wraps Chat.ValueList, and ValueMap is a
 * read-only map with ordinal keys whose updates return new maps and whose equality and hash depend
 * only on its entries.
 */
namespace Zenvivia.Core.Customization;

internal static class Values
{
    public static IReadOnlyList<T> List<T>(IEnumerable<T>? items) => Chat.ValueList.From(items ?? Array.Empty<T>());
    public static IReadOnlyList<T> Empty<T>() => Chat.ValueList<T>.Empty;
}

public sealed class ValueMap<T> : IReadOnlyDictionary<string, T>, IEquatable<ValueMap<T>>
{
    public static readonly ValueMap<T> Empty = new(new Dictionary<string, T>());
    private readonly Dictionary<string, T> items;

    /// <summary>
    /// The input is copied into a new ordinal dictionary, so later changes to the source do not
    /// reach the map; duplicate keys throw, as they do in Dictionary.
    /// </summary>
    public ValueMap(IEnumerable<KeyValuePair<string, T>> items) => this.items = new(items, StringComparer.Ordinal);

    public T this[string key] => items[key];
    public IEnumerable<string> Keys => items.Keys;
    public IEnumerable<T> Values => items.Values;
    public int Count => items.Count;
    public bool ContainsKey(string key) => items.ContainsKey(key);
    public bool TryGetValue(string key, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out T value) => items.TryGetValue(key, out value);
    /// <summary>
    /// A missing key returns default, so for value types a missing key and a stored default look
    /// the same.
    /// </summary>
    public T? Get(string key) => items.TryGetValue(key, out var value) ? value : default;
    public IEnumerator<KeyValuePair<string, T>> GetEnumerator() => items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();

    /// <summary>
    /// Each update copies the whole dictionary. With never adds a null value: passing null removes
    /// the key instead.
    /// </summary>
    public ValueMap<T> With(string key, T value)
    {
        var copy = new Dictionary<string, T>(items, StringComparer.Ordinal);
        if (value is null) copy.Remove(key);
        else copy[key] = value;
        return new(copy);
    }

    /// <summary>
    /// Equality ignores order: the counts match and every key is found in the other map with an
    /// equal value.
    /// </summary>
    public bool Equals(ValueMap<T>? other) => other is not null && items.Count == other.items.Count
        && items.All(pair => other.items.TryGetValue(pair.Key, out var value) && EqualityComparer<T>.Default.Equals(pair.Value, value));
    public override bool Equals(object? obj) => Equals(obj as ValueMap<T>);
    /// <summary>
    /// XOR of per-entry hashes, seeded with the count, ignores enumeration order, which matches
    /// Equals.
    /// </summary>
    public override int GetHashCode() => items.Aggregate(items.Count, (hash, pair) => hash ^ HashCode.Combine(pair.Key, pair.Value));
}

public static class ValueMaps
{
    public static ValueMap<T> ToValueMap<T>(this IEnumerable<KeyValuePair<string, T>> items) => new(items);
}
