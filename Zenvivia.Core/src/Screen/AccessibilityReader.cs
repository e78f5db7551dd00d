using System.Collections.ObjectModel;

namespace Zenvivia.Core.Screen;

/// <summary>How much of an element tree a read may cover: nodes, depth, children per node and time.</summary>
/// <remarks>Time defaults to one second when not given.</remarks>
internal sealed record ReadLimits(int Nodes, int Depth, int Children = 60, TimeSpan? Time = null)
{
    public TimeSpan Duration => Time ?? TimeSpan.FromSeconds(1);

    /// <summary>Limits for reading around a single element: 40 nodes, depth 4.</summary>
    public static readonly ReadLimits Single = new(Nodes: 40, Depth: 4);

    public static ReadLimits From(ScreenLimits limits) =>
        new(limits.ReadNodes, limits.ReadDepth, limits.ReadChildren, limits.ReadTime);
}

/// <summary>
/// Accessibility element reading on top of <see cref="IAccessibilitySystem"/>: element attributes
/// (with what can be set on them), bounded trees, ancestors, the page URL behind a browser window and
/// the visible text of a dialog.
/// </summary>
/// <remarks>
/// A tree that was cut short by its limits, or by children that could not be read, reports the missing
/// children of each node as omitted and is marked truncated, so it is never mistaken for a complete one.
/// </remarks>
internal sealed class AccessibilityReader(IAccessibilitySystem system, Func<DateTimeOffset>? now = null)
{
    private readonly IAccessibilitySystem system = system;
    private readonly Func<DateTimeOffset> now = now ?? (() => DateTimeOffset.Now);

    /// <summary>
    /// Attributes of one element, with Settable filled in only for text inputs, selectable roles
    /// and pressable roles.
    /// </summary>
    public async Task<ElementAttributes> AttributesAsync(ElementToken token, CancellationToken cancellation = default)
    {
        var attributes = await system.AttributesAsync(token, cancellation).ConfigureAwait(false);
        var settable = ElementSettable.None;
        if (attributes.IsTextInput) settable |= ElementSettable.Value | ElementSettable.SelectedText | ElementSettable.Focused;
        if (SelectableRoles.Contains(attributes.Role)) settable |= ElementSettable.Selected;
        if (ElementAttributes.PressRoles.Contains(attributes.Role)) settable |= ElementSettable.Focused;
        // Skips the settable query when the role allows nothing to be set.
        if (settable == ElementSettable.None) return attributes;
        // Settable is filled in on a copy, so the instance returned by the system is left
        // unchanged.
        return attributes with { Settable = await system.SettableAsync(settable, token, cancellation).ConfigureAwait(false) };
    }

    /// <summary>One element's attributes, or <see langword="null"/> when the element cannot be read
    /// (<see cref="SystemFailure"/>).</summary>
    private async Task<ElementAttributes?> TryAttributesAsync(ElementToken token, bool withSettable, CancellationToken cancellation)
    {
        try { return withSettable ? await AttributesAsync(token, cancellation).ConfigureAwait(false) : await system.AttributesAsync(token, cancellation).ConfigureAwait(false); }
        catch (SystemFailure) { return null; }
    }

    /// <summary>Children, or <see langword="null"/> if the element cannot be read at all; an
    /// unreadable subtree is simply shown as none, and nothing else about the tree is affected.</summary>
    private async Task<IReadOnlyList<ElementToken>?> TryChildrenAsync(ElementToken token, int limit, CancellationToken cancellation)
    {
        try { return await system.ChildrenAsync(token, limit, cancellation).ConfigureAwait(false); }
        catch (SystemFailure) { return null; }
    }

    private static readonly HashSet<string> SelectableRoles = ["AXRow", "AXCell", "AXOutlineRow", "AXMenuItem", "AXRadioButton", "AXTab"];

    /// <summary>
    /// A failure reading the root's attributes propagates as SystemFailure rather than yielding an
    /// empty tree; DialogTextsAsync relies on catching it.
    /// </summary>
    public async Task<ElementTree> TreeAsync(ElementToken root, ReadLimits limits, CancellationToken cancellation = default)
    {
        // The time budget is fixed once at the start and covers the whole read.
        var deadline = now() + limits.Duration;
        // Breadth-first read into a flat list; each node refers to its children by index.
        var flat = new List<Flat> { new(root, await AttributesAsync(root, cancellation).ConfigureAwait(false), 0) };
        var truncated = false;
        for (var head = 0; head < flat.Count; head++)
        {
            var node = flat[head];
            var declared = node.Attributes.ChildCount;
            // Leaf roles and secure text fields are not descended into: their children add nothing
            // to what the element itself already says.
            if (declared <= 0 || LeafRoles.Contains(node.Attributes.Role) || node.Attributes.Subrole == "AXSecureTextField") continue;
            // Checked before any child is read, so a node at the depth limit or reached after the
            // node budget or deadline is used up reports all its declared children as omitted. The
            // deadline is only tested here, so one node's child reads can run past it.
            if (flat.Count >= limits.Nodes || node.Depth >= limits.Depth || now() >= deadline)
            {
                node.Omitted = declared;
                truncated = true;
                continue;
            }
            // A child list that cannot be read counts as empty, so every declared child of that
            // node is reported omitted and the tree is marked truncated.
            var children = await TryChildrenAsync(node.Token, limits.Children, cancellation).ConfigureAwait(false)
                   ?? Array.Empty<ElementToken>();
            var read = 0;
            foreach (var child in children)
            {
                // The budget can run out partway through one node's children; the rest are counted
                // as omitted below.
                if (flat.Count >= limits.Nodes)
                {
                    truncated = true;
                    break;
                }
                var what = await TryAttributesAsync(child, true, cancellation).ConfigureAwait(false);
                if (what is null) continue;   // vanished between the read and our asking
                flat.Add(new Flat(child, what, node.Depth + 1));
                node.Children.Add(flat.Count - 1);
                read++;
            }
            // Whatever was declared or listed but not read counts as omitted.
            var missed = Math.Max(declared, children.Count) - read;
            // For example, 100 declared children, 60 listed under the child cap and 58 readable
            // gives 42 omitted.
            if (missed > 0)
            {
                node.Omitted = missed;
                truncated = true;
            }
        }
        ElementNode Materialise(int index)
        {
            var item = flat[index];
            // Recursion depth is at most the depth limit plus one, because nodes below the limit
            // are never expanded.
            return new ElementNode(item.Token, item.Attributes, new ReadOnlyCollection<ElementNode>([.. item.Children.Select(Materialise)]), item.Omitted);
        }
        // The node count includes the root.
        return new ElementTree(Materialise(0), flat.Count, truncated);
    }

    /// <summary>
    /// Read the ancestors of <paramref name="token"/>, <paramref name="limit"/> at most, in order of proximity,
    /// each with its attributes.
    /// Stops — without the element and without failing — at a parent that cannot be read or that repeats
    /// a token already seen. Cancellation is not "unreadable": it propagates.
    /// </summary>
    public async Task<IReadOnlyList<(ElementToken Token, ElementAttributes Attributes)>> AncestorsAsync(ElementToken token, int limit, CancellationToken cancellation = default)
    {
        var result = new List<(ElementToken, ElementAttributes)>();
        var current = token;
        var seen = new HashSet<ElementToken> { token };   // never walk in a cycle
        while (result.Count < limit)
        {
            var found = await system.ParentAsync(current, cancellation).ConfigureAwait(false);
            if (found is not { } parent || !seen.Add(parent)) break;
            // An unreadable parent ends the walk and is not included.
            var attributes = await TryAttributesAsync(parent, withSettable: true, cancellation).ConfigureAwait(false);
            if (attributes is null) break;
            result.Add((parent, attributes));
            current = parent;
        }
        return result;
    }

    /// <summary>Whether some ancestor of <paramref name="token"/> within <paramref name="limit"/> steps reports <paramref name="role"/>.</summary>
    public async Task<bool> HasAncestorAsync(string role, ElementToken token, int limit, CancellationToken cancellation = default)
    {
        var current = token;
        var seen = new HashSet<ElementToken> { token };   // never walk in a cycle
        for (var step = 0; step < limit; step++)
        {
            var found = await system.ParentAsync(current, cancellation).ConfigureAwait(false);
            if (found is not { } parent || !seen.Add(parent)) return false;
            // Only the role is needed, so the extra settable query is skipped.
            var attributes = await TryAttributesAsync(parent, withSettable: false, cancellation).ConfigureAwait(false);
            if (attributes is null) return false;
            if (attributes.Role == role) return true;
            current = parent;
        }
        return false;
    }

    /// <summary>
    /// URL of the open browser page behind a window, or <see langword="null"/> when there is none to read.
    /// The window's own URL when it has one; otherwise a bounded breadth-first walk (depth 12, 400 elements,
    /// 40 children each) for the first <c>AXWebArea</c> that reports a URL.
    /// </summary>
    public async Task<string?> PageUrlAsync(ElementToken window, CancellationToken cancellation = default)
    {
        // Read without throwing, so a window whose attributes fail still gets the descendant walk.
        var reach = await TryAttributesAsync(window, withSettable: false, cancellation).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(reach?.Url)) return reach.Url;

        var level = new List<ElementToken> { window };
        var visited = 0;
        for (var depth = 0; depth < 12; depth++)
        {
            var next = new List<ElementToken>();
            foreach (var element in level)
            {
                // Only checked before each element's child list, so up to 39 more children than
                // the 400 limit can be visited.
                if (visited >= 400) break;
                var children = await TryChildrenAsync(element, 40, cancellation).ConfigureAwait(false);
                if (children is null) continue;
                foreach (var child in children)
                {
                    visited++;
                    var what = await TryAttributesAsync(child, withSettable: false, cancellation).ConfigureAwait(false);
                    if (what is null) continue;
                    if (what.Role == "AXWebArea")
                    {
                        if (string.IsNullOrEmpty(what.Url)) continue;// not this one; look for a sibling that has it
                        return what.Url;
                    }
                    // Only elements that declare children are queued, which avoids child reads
                    // that would return nothing.
                    if (what.ChildCount > 0) next.Add(child);
                }
            }
            if (next.Count == 0) break;
            level = next;
        }
        return null;
    }

    /// <summary>
    /// The visible text of the nearest dialog among <paramref name="ancestors"/> — an <c>AXSheet</c> or an
    /// element with a dialog subrole — together with its title, at most 12 entries. Empty when no ancestor
    /// is a dialog or the dialog cannot be read.
    /// </summary>
    public async Task<IReadOnlyList<string>> DialogTextsAsync(IReadOnlyList<(ElementToken Token, ElementAttributes Attributes)> ancestors, CancellationToken cancellation = default)
    {
        var nearest = -1;
        // Ancestors are taken in the order given, so the first match is the nearest when the list
        // is ordered by proximity, as AncestorsAsync returns it. A missing subrole is compared as
        // an empty string.
        for (var i = 0; i < ancestors.Count && nearest < 0; i++) if (ancestors[i].Attributes.Role == "AXSheet" || DialogSubroles.Contains(ancestors[i].Attributes.Subrole ?? "")) nearest = i;
        if (nearest < 0) return [];
        var dialog = ancestors[nearest];
        ElementTree tree;
        // Uses the default child cap and time budget.
        try { tree = await TreeAsync(dialog.Token, new ReadLimits(Nodes: 60, Depth: 4), cancellation).ConfigureAwait(false); }
        catch (SystemFailure) { return []; }
        var texts = new List<string>();
        void Collect(ElementNode node)
        {
            if (ElementAttributes.TextRoles.Contains(node.Attributes.Role))
                if (node.Attributes.OwnLabel is { } t) texts.Add(ScreenText.Clean(t, 300));
            foreach (var child in node.Children) Collect(child);
        }
        Collect(tree.Root);
        // The title is added after the body texts, so Take(12) drops it when twelve texts were
        // already collected.
        if (!string.IsNullOrEmpty(dialog.Attributes.Title)) texts.Add(dialog.Attributes.Title!);
        return [.. texts.Take(12)];
    }

    private static readonly HashSet<string> LeafRoles = ["AXScrollBar", "AXSecureTextField", "AXValueIndicator"];
    private static readonly HashSet<string> DialogSubroles = ["AXDialog", "AXSystemDialog"];

    /// <summary>
    /// Mutable node of the breadth-first read; Children holds indices into the flat list, and
    /// Omitted is filled in as the read goes.
    /// </summary>
    private sealed class Flat
    {
        public Flat(ElementToken token, ElementAttributes attributes, int depth) => (Token, Attributes, Depth) = (token, attributes, depth);
        public ElementToken Token { get; }
        public ElementAttributes Attributes { get; }
        public List<int> Children { get; } = [];
        public int Omitted { get; set; }
        public int Depth { get; }
    }
}
