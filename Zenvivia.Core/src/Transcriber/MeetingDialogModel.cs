/*
 * Supporting types for the meeting dialog: load phases, notices, the per-user calendar preference
 * with an in-memory store and a JSON-file store, user-facing failure texts and file names, and an
 * immutable array with element-wise equality. Both stores key preferences by user ID and guard
 * reads and writes with a lock. The file store keeps all users in one JSON object and rewrites the
 * whole file on each save.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Transcriber;

// One load's phase: idle, loading, loaded, or failed with a message.
public sealed record LoadPhase
{
    public static LoadPhase Idle { get; } = new("idle");
    public static LoadPhase Loading { get; } = new("loading");
    public static LoadPhase Loaded { get; } = new("loaded");
    public static LoadPhase Failed(string message) => new("failed", message);

    /// <summary>
    /// Kind stays private, so a failed phase is recognised by its Failure. Because record equality
    /// compares all fields, two Failed phases with the same message are equal.
    /// </summary>
    private string Kind { get; }
    public string? Failure { get; }

    /// <summary>
    /// A record constructor with no modifier is private, so the four factory members are the only
    /// way to get a phase.
    /// </summary>
    LoadPhase(string kind, string? failure = null)
    {
        Kind = kind;
        Failure = failure;
    }

    public bool IsIdle => Kind == "idle";
    public bool IsLoading => Kind == "loading";
    public bool IsLoaded => Kind == "loaded";
}

// A line offered to the user.
public sealed record Notice(string Text, MeetingTone Tone);

// The user's chosen calendar, stored per account by its IDs.
public sealed record CalendarPreference(string IntegrationId, string CalendarId);

// An in-memory store with no file on disk.
public sealed class MemoryCalendarPreferences : ICalendarPreferenceStore
{
    private readonly Lock gate = new();
    private readonly Dictionary<string, CalendarPreference> stored = new(StringComparer.Ordinal);

    public MemoryCalendarPreferences(IEnumerable<KeyValuePair<string, CalendarPreference>>? stored = null)
    {
        // Later duplicates of a user ID overwrite earlier ones.
        foreach ((string userId, CalendarPreference preference) in stored ?? []) this.stored[userId] = preference;
    }

    public CalendarPreference? Load(string userId)
    {
        lock (gate) return stored.GetValueOrDefault(userId);
    }

    public void Save(CalendarPreference preference, string userId)
    {
        lock (gate) stored[userId] = preference;
    }
}

// I/O-ошибки при чтении и записи молча игнорируются: диалог откроется без выбора.
public sealed class FileCalendarPreferences : ICalendarPreferenceStore
{
    private readonly string path;
    private readonly Lock gate = new();

    public FileCalendarPreferences(string path) => this.path = path;

    public static string DefaultPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvivia", "transcriber.json");

    public CalendarPreference? Load(string userId)
    {
        lock (gate)
        {
            JsonNode? entry = Json.At(ReadRoot(), Key(userId));
            string? integration = Json.NonEmpty(Json.At(entry, "integrationId"));
            string? calendar = Json.NonEmpty(Json.At(entry, "calendarId"));
            // A preference is returned only when both IDs come back non-null. A missing file, a
            // missing entry, or a field rejected by Json.NonEmpty all give null.
            return (integration, calendar) is (not null, not null) ? new(integration, calendar) : null;
        }
    }

    public void Save(CalendarPreference preference, string userId)
    {
        lock (gate)
        {
            // Read, modify and write all happen inside the lock, so concurrent saves on this
            // instance do not drop each other's users. A root that is not an object is replaced by
            // an empty one.
            JsonObject root = ReadRoot() as JsonObject ?? [];
            root[Key(userId)] = new JsonObject { ["integrationId"] = preference.IntegrationId, ["calendarId"] = preference.CalendarId };
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, Json.Serialize(root));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return;
            }
        }
    }

    private JsonNode? ReadRoot()
    {
        try
        {
            return File.Exists(path) ? Json.Parse(File.ReadAllBytes(path)) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keys look like calendarPreference.&lt;userId&gt;, so several users share one file.
    /// </summary>
    private static string Key(string userId) => "calendarPreference." + userId;
}

// User-facing texts: failure messages and safe file names.
public static class TranscriberText
{
    // Russian server messages for 400/403/409 are shown as they are; everything else gets the fallback.
    public static string Failure(Exception error, string fallback) => error switch
    {
        ApiException { Connection: { } connection } => $"{fallback} {ConnectionFailures.Message(connection)}",
        ApiException { Server: { Status: 400 or 403 or 409, Message: { } message } failure }
            when message.Length <= 500 && message.Any(letter => letter is >= '\u0400' and <= '\u04FF') => failure.Message,
        SignedOutException => "Вход истёк. Войдите заново.",
        _ => fallback,
    };

    public static string FileName(string title, string fallback = "Встреча")
    {
        List<char> safe = [];
        // Control characters, DEL and characters reserved in Windows file names become spaces, so
        // "Plan: Q1/Q2." becomes "Plan  Q1 Q2.".
        safe.AddRange(title.Select(letter => letter < 32 || letter == 127 || "/\\:*?\"<>|".Contains(letter) ? ' ' : letter));
        string sanitized = new string([..safe]).Trim();
        System.Globalization.StringInfo elements = new(sanitized);
        // The 120 limit counts text elements, so a surrogate pair or combining sequence is never
        // split. Trailing dots and spaces are then trimmed, which turns the example into "Plan  Q1
        // Q2".
        string base_ = (elements.LengthInTextElements > 120 ? elements.SubstringByTextElements(0, 120) : sanitized)
            .TrimEnd(['.', ' ']);
        // A title made only of removed characters, such as "..", ends up empty and gets the
        // fallback.
        return base_.Length == 0 ? fallback : base_;
    }
}

// An immutable array compared by its elements.
[System.Runtime.CompilerServices.CollectionBuilder(typeof(ValueArray), nameof(ValueArray.Create))]
public sealed class ValueArray<T> : IReadOnlyList<T>, IEquatable<ValueArray<T>>
{
    public static readonly ValueArray<T> Empty = new([]);

    private readonly T[] items;

    /// <summary>
    /// Stores the given array without copying; Adding and Removing pass freshly built arrays, and
    /// Create makes a copy.
    /// </summary>
    internal ValueArray(T[] items) => this.items = items;

    /// <summary>An array is taken as a copy, as Create takes it.</summary>
    public static implicit operator ValueArray<T>(T[] items) => ValueArray.Create<T>(items);

    public int Count => items.Length;
    public T this[int index] => items[index];
    public bool Contains(T item) => Array.IndexOf(items, item) >= 0;

    public ValueArray<T> Adding(T item) => new(
    [
        .. items,
        item,
    ]);

    /// <summary>
    /// Drops every equal element, not just the first: removing 1 from [1, 2, 1] gives [2].
    /// </summary>
    public ValueArray<T> Removing(T item) => new(items.Where(existing => !EqualityComparer<T>.Default.Equals(existing, item)).ToArray());

    public IEnumerator<T> GetEnumerator() => ((IReadOnlyList<T>)items).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();

    /// <summary>
    /// Equality and GetHashCode both follow the elements in order with the default comparer, so
    /// equal arrays hash alike.
    /// </summary>
    public bool Equals(ValueArray<T>? other) => other is not null && (ReferenceEquals(this, other) || items.AsSpan().SequenceEqual(other.items, EqualityComparer<T>.Default));
    public override bool Equals(object? obj) => Equals(obj as ValueArray<T>);
    public override int GetHashCode()
    {
        HashCode hash = new();
        hash.Add(items.Length);
        foreach (T item in items) hash.Add(item);
        return hash.ToHashCode();
    }
}

public static class ValueArray
{
    /// <summary>
    /// Every empty input returns the shared Empty instance; any other span is copied into a new
    /// array.
    /// </summary>
    public static ValueArray<T> Create<T>(params ReadOnlySpan<T> items) => items.IsEmpty ? ValueArray<T>.Empty : new(items.ToArray());

    /// <summary>
    /// An existing ValueArray is returned as it is, any other sequence is copied through Create,
    /// and null stays null.
    /// </summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(items))]
    public static ValueArray<T>? ToValueArray<T>(this IEnumerable<T>? items) => items switch { null => null, ValueArray<T> values => values, _ => Create<T>(items.ToArray()) };
}
