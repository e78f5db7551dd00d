/*
 * Immutable rollback result of restored, removed and failed string entries; each property defaults
 * to an empty collection rather than null when not set.
 */
using System;
using System.Collections.Generic;

namespace Zenvivia.UI.Local;

public sealed record RollbackReport{
    public IReadOnlyList<string> Restored{ get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Removed{ get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, string> Failed{ get; init; } = new Dictionary<string, string>();
}
