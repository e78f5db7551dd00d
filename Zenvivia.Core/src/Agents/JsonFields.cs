using System.Collections;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Agents;

/// <summary>
/// An immutable set of JSON fields. Nodes are copied on the way in and out, so no caller ever
/// shares a node with the set.
/// </summary>
public sealed class JsonFields : IEquatable<JsonFields>, IEnumerable<KeyValuePair<string, JsonNode?>>
{
    private readonly JsonObject fields;

    private JsonFields(JsonObject fields)
    {
        this.fields = fields;
    }

    /// <summary>A copy of <paramref name="json"/>'s fields; <see cref="Empty"/> when it is not an
    /// object or has none.</summary>
    public static JsonFields From(JsonNode? json)
    {
        // Every empty input shares the single Empty instance instead of allocating a new one.
        if (json is not JsonObject obj || obj.Count <= 0) return Empty;
        return new JsonFields((JsonObject)obj.DeepClone());
    }

    /// <summary>A set holding copies of the given fields; a later name replaces an earlier one.</summary>
    public static JsonFields Of(params (string Name, JsonNode? Value)[] items)
    {
        var fields = new JsonObject();
        foreach (var (name, value) in items)
            fields[name] = value?.DeepClone();
        return new JsonFields(fields);
    }

    public int Count => fields.Count;

    public bool IsEmpty => fields.Count == 0;

    public IEnumerable<string> Names => fields.Select(pair => pair.Key);

    /// <summary>
    /// A missing name and a JSON null both read as null; use Contains to tell them apart.
    /// </summary>
    public JsonNode? this[string name] => fields[name]?.DeepClone();

    public bool Contains(string name) => fields.ContainsKey(name);

    /// <summary>A copy of this set with <paramref name="name"/> set to a copy of <paramref name="value"/>.</summary>
    public JsonFields With(string name, JsonNode? value)
    {
        var copy = (JsonObject)fields.DeepClone();
        copy[name] = value?.DeepClone();
        return new JsonFields(copy);
    }

    /// <summary>A fresh object holding copies of the fields.</summary>
    public JsonObject ToJson() => (JsonObject)fields.DeepClone();

    public bool Equals(JsonFields? other) => other is not null && JsonNode.DeepEquals(fields, other.fields);

    public override bool Equals(object? obj) => Equals(obj as JsonFields);

    /// <summary>
    /// Only the count is hashed, so sets that DeepEquals calls equal always hash alike, whatever
    /// order their fields are in.
    /// </summary>
    public override int GetHashCode() => fields.Count;

    public IEnumerator<KeyValuePair<string, JsonNode?>> GetEnumerator() =>
        fields.Select(pair => new KeyValuePair<string, JsonNode?>(pair.Key, pair.Value?.DeepClone())).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>The set with no fields.</summary>
    public static JsonFields Empty { get; } = new(new JsonObject());
}
