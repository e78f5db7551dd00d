using System.Collections.Generic;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Screen;

/// <summary>
/// Options for composing an <see cref="Outline"/>.
/// </summary>
public sealed record OutlineOptions
{
    /// <summary>
    /// Creates options with the given sizing, defaulting to <see cref="ScreenLimits.Standard"/>.
    /// </summary>
    public OutlineOptions(ScreenLimits? limits = null, string? query = null, bool isMenu = false)
    {
        // A null limits falls back to the standard sizes. Each size is read once here, and the
        // init setters can still override single values afterwards.
        limits ??= ScreenLimits.Standard;
        MaxElements = limits.OutlineElements;
        MaxCharacters = limits.OutlineCharacters;
        LabelLength = limits.LabelLength;
        ValueLength = limits.ValueLength;
        UrlLength = limits.UrlLength;
        FocusedValueLength = limits.FocusedValueLength;
        // Null leaves elements unfiltered.
        Query = query;
        IsMenu = isMenu;
    }

    /// <summary>Limit on the number of elements.</summary>
    public int MaxElements { get; init; }

    /// <summary>Overall character budget for the outline text.</summary>
    public int MaxCharacters { get; init; }

    /// <summary>Per-element label length limit.</summary>
    public int LabelLength { get; init; }

    /// <summary>Per-element value length limit.</summary>
    public int ValueLength { get; init; }

    /// <summary>URL length limit.</summary>
    public int UrlLength { get; init; }

    /// <summary>Longer value limit used for the focused element.</summary>
    public int FocusedValueLength { get; init; }

    /// <summary>Optional substring to filter elements by.</summary>
    public string? Query { get; init; }

    /// <summary>Surface a menu's own items as the elements.</summary>
    public bool IsMenu { get; init; }
}

/// <summary>
/// Associates a numbered element token with the per-element fingerprint it was generated for.
/// </summary>
/// <param name="Token">The numbered token rendered in the outline.</param>
/// <param name="Fingerprint">The per-element fingerprint string.</param>
public sealed record OutlineShown(ElementToken Token, string Fingerprint);

/// <summary>
/// A token-economical text representation of the current screen.
/// </summary>
public sealed record Outline
{
    private readonly ValueList<OutlineShown> shown = [];

    public Outline(string text, int shownCount, int totalCount, bool truncated, IReadOnlyList<OutlineShown> shown)
    {
        Text = text;
        // Nothing here checks shownCount against shown.Count or totalCount, so callers must keep
        // the three consistent.
        ShownCount = shownCount;
        TotalCount = totalCount;
        Truncated = truncated;
        // Routed through ValueList.From, as in the Shown init accessor, so the list is stored the
        // same way whether it is set here or by a later `with` expression. Record equality
        // compares this field, so its type decides how two outlines' shown lists compare.
        this.shown = ValueList.From(shown);
    }

    /// <summary>The rendered outline.</summary>
    public string Text { get; init; }

    /// <summary>Number of elements actually listed in <see cref="Text"/>.</summary>
    public int ShownCount { get; init; }

    /// <summary>Number of elements in the snapshot (before truncation).</summary>
    public int TotalCount { get; init; }

    /// <summary>
    /// <see langword="true"/> when the element <see cref="OutlineOptions.MaxElements"/>
    /// cap was hit and additional elements were present beyond what fits under the limit.
    /// </summary>
    public bool Truncated { get; init; }

    /// <summary>
    /// Per-shown-element record of the fingerprints the outline was generated with.
    /// </summary>
    public IReadOnlyList<OutlineShown> Shown
    {
        get => shown;
        init => shown = ValueList.From(value);
    }
}
