using System.Globalization;
using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Agents;

/// <summary>
/// Tolerant reading of the values the agents contract shares across its resources. Accessors
/// give <c>null</c> (or an empty default) for anything the service did not actually say — a
/// missing key, a wrong type, an empty string — so ill-typed entries are dropped rather than
/// failing the resource.
/// </summary>
internal static class AgentsJson
{
    /// <summary>A text field, or empty when the key is absent or not text.</summary>
    public static string Text(this JsonNode? json, string key) => json.At(key).Str() ?? "";

    /// <summary>A yes/no field, defaulting when absent.</summary>
    public static bool Flag(this JsonNode? json, string key, bool fallback = false) =>
        json.At(key).Bool() ?? fallback;

    /// <summary>A writer-stated instant carried as epoch seconds, or <c>null</c> when it was not said.</summary>
    public static DateTimeOffset? Time(this JsonNode? json, string key) => json.At(key).EpochSeconds();

    /// <summary>
    /// An identifier the service gave a resource. An identifier can arrive as a bare integer, so
    /// that is accepted and written back out unquoted; <c>null</c> when neither was said.
    /// </summary>
    public static string? Identifier(this JsonNode? json, string key) =>
        json.At(key).NonBlank() ?? json.At(key).Int()?.ToString(CultureInfo.InvariantCulture);

    /// <summary>A text field's text — an empty/whitespace value is "not said".</summary>
    public static string? Filled(this JsonNode? json, string key) => json.At(key).NonBlank();

    /// <summary>
    /// A whole count sent as a plain integer; values outside the range of <see cref="int"/> give
    /// <c>null</c>.
    /// </summary>
    public static int? Whole(this JsonNode? json, string key)
    {
        var number = json.At(key).Int();
        // The range test must come before the narrowing cast, which would otherwise wrap silently.
        // For example, 3,000,000,000 would turn into a negative count instead of null.
        return number is >= int.MinValue and <= int.MaxValue ? (int)number.Value : null;
    }

    /// <summary>A list of text values; absent or not a list gives none, non-text items are dropped.</summary>
    public static IReadOnlyList<string> Texts(this JsonNode? json, string key) =>
        json.At(key).Strings() ?? Array.Empty<string>();

    /// <summary>
    /// A list of records, each read by <paramref name="parse"/>; absent or not a list gives none.
    /// Entries the parser rejects (by giving <c>null</c>) are dropped.
    /// </summary>
    public static IReadOnlyList<T> Items<T>(this JsonNode? json, string key, Func<JsonNode?, T?> parse)
        where T : class =>
        [.. Json.Arr(json.At(key)).Select(parse).OfType<T>()];

    /// <summary>A known enum member from its stable raw value; <c>null</c> for anything else.</summary>
    public static T? Enum<T>(this JsonNode? json, string key) where T : struct, Enum =>
        AgentsRaw.Parse<T>(json.At(key).Str());
}

/// <summary>
/// Each contract enum's stable raw wire value — the lowercase member name, so the mapping is
/// mechanical rather than a table that could drift from the enum.
/// </summary>
public static class AgentsRaw
{
    /// <summary>
    /// A nested generic class gives each enum type its own pair of tables, built once on first use.
    /// </summary>
    private static class Table<T> where T : struct, Enum
    {
        /// <summary>
        /// Each member maps to its lowercased name, so AgentWorkflowMode.Strict is written as
        /// "strict".
        /// </summary>
        public static readonly Dictionary<T, string> Names =
            Enum.GetValues<T>().ToDictionary(value => value, value => value.ToString().ToLowerInvariant());

        /// <summary>
        /// Static initializers run in textual order. This table reads Names, so it must stay below
        /// it, or Names would still be null. The ordinal comparer makes matching case-sensitive.
        /// </summary>
        public static readonly Dictionary<string, T> Values = Names.ToDictionary(
            pair => pair.Value, pair => pair.Key, StringComparer.Ordinal);
    }

    /// <summary>
    /// Only defined members have an entry. A value cast from an undefined number throws instead of
    /// producing a raw string.
    /// </summary>
    public static string Raw<T>(this T value) where T : struct, Enum => Table<T>.Names[value];

    /// <summary>
    /// Null and any unlisted string both give null, so "Strict" does not parse; only "strict" does.
    /// </summary>
    public static T? Parse<T>(string? raw) where T : struct, Enum =>
        raw is not null && Table<T>.Values.TryGetValue(raw, out var value) ? value : null;
}
