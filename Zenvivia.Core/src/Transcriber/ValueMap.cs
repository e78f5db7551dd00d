/*
 * An immutable string-to-string map with case-sensitive keys, compared by content: two maps are
 * equal when they hold the same keys with the same values, whatever order they were built in, and
 * With returns a new map instead of changing this one.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace Zenvivia.Core.Transcriber;

/// <summary>
/// A map of names to text values.
/// Used for the attributes of an XML or HTML element.
/// </summary>
public sealed class ValueMap:
    IReadOnlyDictionary<string, string>, IEquatable<ValueMap>
{
    public ValueMap(IEnumerable<KeyValuePair<string, string>> pairs)
    {
        // A later pair with the same key overwrites an earlier one instead of throwing, so
        // Of(("a","1"),("a","2")) gives a single entry, a=2.
        foreach (var (key, value) in pairs)
            items[key] = value;
    }

    public static ValueMap Of(params (string, string)[] pairs) => 
        new(pairs.Select(pair => KeyValuePair.Create(pair.Item1, pair.Item2)));

    public int Count => items.Count;

    public IEnumerable<string> Keys => items.Keys;

    public IEnumerable<string> Values => items.Values;

    public string this[string key] => items[key];

    public string? Get(string key) => items.GetValueOrDefault(key);

    /// <summary>
    /// The new pair comes last, so by the overwrite rule it replaces any existing value for that
    /// key.
    /// </summary>
    public ValueMap With(string key, string value) =>
        new(items.Append(KeyValuePair.Create(key, value)));

    public bool ContainsKey(string key) => items.ContainsKey(key);

    public bool TryGetValue(
        string key, [MaybeNullWhen(false)] out string value) =>
        items.TryGetValue(key, out value);

    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() =>
        items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

    public bool Equals(ValueMap? other) =>
        other is not null && (ReferenceEquals(this, other) ||
         (items.Count == other.items.Count && items.All(pair =>
             other.items.TryGetValue(pair.Key, out var value) &&
             value == pair.Value)));

    public override bool Equals(object? obj) => Equals(obj as ValueMap);

    /// <summary>
    /// Count alone is enough, because maps that are equal by content always have equal counts.
    /// </summary>
    public override int GetHashCode() => items.Count;

    public static readonly ValueMap Empty = new([]);

    private readonly Dictionary<string, string> items =
        new(StringComparer.Ordinal);
}
