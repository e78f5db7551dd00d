using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Zenvivia.UI.Knowledge;

/// <summary>Keeps the rows of a viewmodel alive as the state beneath it changes, so the
/// toolkit above has something stable to bind to.</summary>
internal sealed class RowList<TRow> where TRow : class
{
    /// <summary>Rows that share a key put in the same sync are kept apart by their order.</summary>
    public void Sync<TState>(IReadOnlyList<(string Key, TState State)> rows, Func<TState, TRow> create, Action<TRow, TState> update)
    {
        // Several entries can share a key, so each later copy gets a numbered suffix here,
        // before any row is matched.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var ordered = new List<(string Key, TState State)>(rows.Count);
        foreach (var (rawKey, state) in rows)
        {
            var key = rawKey;
            for (var suffix = 2; !seen.Add(key); suffix++)
                key = $"{rawKey}\u0001{suffix}";
            ordered.Add((key, state));
        }

        // Walking back to front keeps the remaining indexes valid while keys, byKey and Items
        // shrink together.
        for (var i = keys.Count - 1; i >= 0; i--)
            if (!seen.Contains(keys[i]))
            {
                byKey.Remove(keys[i]);
                keys.RemoveAt(i);
                Items.RemoveAt(i);
            }

        // The keys must end up in the rows' order too -- the first branch compares its
        // argument position against `keys[position]`, and a `keys` that only loosely
        // shadows `Items` is read as a different row every time a row moves.
        for (var position = 0; position < ordered.Count; position++)
        {
            var (key, state) = ordered[position];

            if (position < keys.Count && keys[position] == key)
            {
                update(Items[position], state);
                continue;
            }

            if (byKey.TryGetValue(key, out var existing))
            {
                // Everything before position is already placed and keys are unique, so the match
                // always lies at or after position.
                var from = keys.IndexOf(key, position);
                keys.RemoveAt(from);
                keys.Insert(position, key);
                Items.Move(from, position);
                update(existing, state);
                continue;
            }

            // A new row gets its state through create alone; update is not called on it.
            var created = create(state);
            byKey[key] = created;
            keys.Insert(position, key);
            Items.Insert(position, created);
        }
    }

    private readonly Dictionary<string, TRow> byKey = new(StringComparer.Ordinal);
    private readonly List<string> keys = [];

    public ObservableCollection<TRow> Items { get; } = [];
}
