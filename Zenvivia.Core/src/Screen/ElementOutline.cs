namespace Zenvivia.Core.Screen;

/// <summary>The indented tree description of an element tree.</summary>
public static partial class ElementOutline
{
    /// <summary>
    /// Roles that only group other elements. A node with one of these roles may pass its children's
    /// texts up as its own label, and counts as a pure wrapper when it says and does nothing
    /// itself.
    /// </summary>
    private static readonly HashSet<string> ContainerRoles = new HashSet<string>()
        { "AXGroup", "AXUnknown", "AXSplitGroup", "AXScrollArea", "AXLayoutArea", "AXLayoutItem", "AXGenericElement", "AXCell", "AXTabGroup", "AXSection", "AXList", "AXRadioGroup", "AXMenu" };

    /// <summary>
    /// A hidden node also takes its whole subtree with it. MarkMatches never visits its
    /// descendants, so a query cannot match anything inside it.
    /// </summary>
    private static readonly HashSet<string> HiddenRoles = new HashSet<string>() {
        "AXScrollBar", "AXValueIndicator", "AXGrowArea", "AXSplitter", "AXColumn", "AXRuler", "AXRulerMarker", "AXMatte", "AXHandle" };

    /// <summary>
    /// Roles whose value is shown at any length. Other roles show a value only when it is settable
    /// or at most 40 characters.
    /// </summary>
    private static readonly HashSet<string> ValueRoles = new HashSet<string>()
        { "AXSlider", "AXProgressIndicator", "AXIncrementor", "AXPopUpButton", "AXLevelIndicator", "AXMenuButton" };

    /// <summary>
    /// Shown is null and CountsAsElement false for summary lines, such as the count of unread
    /// children. Those lines use up characters but not the MaxElements budget.
    /// </summary>
    private sealed record OutlineLine(string Text, OutlineShown? Shown, bool CountsAsElement);

    /// <summary>The state shared by one rendering pass.</summary>
    private struct RenderState
    {
        public OutlineOptions Settings;
        public string? Needle;
        public HashSet<ElementToken> OnPath;
        public List<OutlineLine> Lines;
    }

    /// <summary>The element's label as this outline shows it: its label, or its placeholder for a text field.</summary>
    internal static string Label(ElementNode node)
    {
        // The order of checks matters. An own label always wins, and a text input falls back to
        // its placeholder without ever borrowing its children's texts. The result is empty rather
        // than null when nothing applies.
        if (node.Attributes.OwnLabel is { } own) {
            return own;
        }
        if (node.Attributes.IsTextInput) {
            return node.Attributes.Placeholder ?? "";
        }
        return LiftedTexts(node) is { } lifted ? string.Join(" · ", lifted) : "";
    }

    /// <summary>Every text the container shows as its own children, in order; null when there are other children.</summary>
    private static List<string>? LiftedTexts(ElementNode node)
    {
        // An element with unread children cannot be summarised, because the lifted text would be
        // incomplete.
        if (node.Children.Count == 0 || node.OmittedChildren != 0) {
            return null;
        }
        var texts = new List<string>();
        const int visitLimit = 30;
        // One budget is shared by the whole recursion, not kept per branch. After 30 visits
        // anywhere, the whole lift fails.
        var budget = visitLimit;

        bool Collect(ElementNode item, int depth)
        {
            if (--budget < 0 || depth > 4 || item.OmittedChildren != 0) {
                return false;
            }
            var attributes = item.Attributes;
            if (ElementAttributes.TextRoles.Contains(attributes.Role)) {
                if (attributes.OwnLabel is { } own) {
                    texts.Add(own);
                }
                return true;
            }
            // A plain image is skipped, but a pressable one is a control in its own right and
            // stops the lift.
            if (attributes.Role == "AXImage") {
                return !attributes.Has("AXPress");
            }
            // Only a read-only, non-secret, childless field lends its value. An editable or secure
            // field never does.
            if (attributes.IsTextInput && item.Children.Count == 0
                && !attributes.Settable.HasFlag(ElementSettable.Value) && SecureFields.Kind(attributes) == null) {
                if (!string.IsNullOrEmpty(attributes.Value)) {
                    texts.Add(attributes.Value);
                }
                return true;
            }
            // A container that has its own label, action or settable state has a meaning of its
            // own, so the parent cannot absorb it.
            if (!ContainerRoles.Contains(attributes.Role) || attributes.OwnLabel != null || attributes.Has("AXPress") || attributes.Settable != ElementSettable.None) {
                return false;
            }
            foreach (var child in item.Children) {
                if (!Collect(child, depth + 1)) {
                    return false;
                }
            }
            return true;
        }

        foreach (var child in node.Children) {
            if (!Collect(child, 1)) {
                return null;
            }
        }
        // Between 1 and 6 texts are kept. A seventh text, or none at all, means no lifted label.
        return texts.Count is > 0 and <= 6 ? texts : null;
    }

    /// <summary>The same element as seen by two observes: role, subrole and label, untruncated.</summary>
    public static string Fingerprint(ElementNode node)
    {
        const string separator = "|";
        // The result is role, subrole and folded label joined by "|". A missing subrole leaves an
        // empty middle field, as in "AXButton||…". The label is cut to 80 characters, so labels
        // that differ only past that point compare equal.
        return string.Join(separator, [node.Attributes.Role, node.Attributes.Subrole ?? "",
            ScreenText.Folded(ScreenText.Clean(Label(node), 80))]);
    }

    /// <summary>One outline line for the given element, as the observe and wait events show it.</summary>
    public static string Line(ElementNode node, OutlineOptions? options = null)
        => Line(node, Label(node), reference: true, options: options ?? new OutlineOptions());

    /// <summary>The tree formatted as Codex computer_use's get_app_state describes it.</summary>
    public static Outline Render(ElementNode root, bool includeRoot, OutlineOptions? options = null)
    {
        var settings = options ?? new OutlineOptions();
        var lines = new List<OutlineLine>();
        var query = settings.Query == null ? null : ScreenText.Folded(settings.Query);
        // A query that folds to nothing is treated as no query, rather than as one that matches
        // everything.
        if (query is { Length: 0 }) {
            query = null;
        }
        var onPath = new HashSet<ElementToken>();
        var state = new RenderState { Settings = settings, Needle = query, OnPath = onPath, Lines = lines };
        // Matching runs first, so every node on a path to a hit is in OnPath before rendering
        // starts.
        if (query != null) {
            MarkMatches(root, ref state);
        }
        if (includeRoot) {
            RenderNode(root, 0, true, "", ref state);
        } else {
            foreach (var child in root.Children) {
                RenderNode(child, 0, false, "", ref state);
            }
            if (root.OmittedChildren > 0) {
                lines.Add(new OutlineLine($"… ещё {root.OmittedChildren} не прочитано", null, false));
            }
        }

        var candidateElements = lines.Count(line => line.CountsAsElement);
        var shown = new List<OutlineLine>();
        var usedCharacters = 0;
        var renderedElements = 0;
        foreach (var line in lines) {
            var cost = ScreenText.Count(line.Text) + 1;
            // Each line costs its length plus 1 for the newline. Lines are kept as a contiguous
            // prefix: with a limit of 100 and lines of 60 and 50 characters, the costs are 61 and
            // 51, so the loop stops after the first line even if a later, shorter line would still
            // fit.
            if (renderedElements >= settings.MaxElements || usedCharacters + cost > settings.MaxCharacters) {
                break; // the tree is trimmed from its end: the earlier elements are the more important ones
            }
            shown.Add(line);
            usedCharacters += cost;
            if (line.CountsAsElement) {
                renderedElements += 1;
            }
        }
        var isTruncated = shown.Count < lines.Count;
        var text = string.Join("\n", shown.Select(line => line.Text));
        if (isTruncated) {
            // The notice is added after the budget check, so the final text may run past
            // MaxCharacters.
            text += (text.Length == 0 ? "" : "\n")
                + $"… показано {renderedElements} из {candidateElements}: сузьте поиск полем query или откройте часть окна полем root";
        }
        return new Outline(text, renderedElements, candidateElements, isTruncated,
            shown.Where(line => line.Shown != null).Select(line => line.Shown!).ToArray());
    }

    /// <summary>
    /// One element and what is under it, depth-first. A hidden element is left out with its subtree, a
    /// wrapper that says nothing gives its place to its children, and with a query only elements on a path
    /// to a match are written. A text child that only repeats the label its parent lifted from it is left
    /// out. The root asked for is always written.
    /// </summary>
    private static void RenderNode(ElementNode node, int depth, bool isRoot, string parentLabel, ref RenderState state)
    {
        if (!isRoot && IsHidden(node, state.Settings)) {
            return;
        }
        if (state.Needle != null && !state.OnPath.Contains(node.Token)) {
            return;
        }
        var label = Label(node);
        if (!isRoot && node.Children.Count == 0 && ElementAttributes.TextRoles.Contains(node.Attributes.Role)
            && label.Length > 0 && parentLabel.Contains(label, StringComparison.Ordinal)) {
            return;
        }
        if (!isRoot && IsTransparent(node, label)) {
            foreach (var child in node.Children) {
                RenderNode(child, depth, false, parentLabel, ref state);
            }
            return;
        }
        // The focused element shows more of its value: it is usually what is being typed into.
        var text = Indent(depth) + Line(node, label, reference: true, state.Settings,
            node.Attributes.IsFocused ? state.Settings.FocusedValueLength : null);
        state.Lines.Add(new OutlineLine(text, new OutlineShown(node.Token, Fingerprint(node)), true));
        foreach (var child in node.Children) {
            RenderNode(child, depth + 1, false, label, ref state);
        }
        if (node.OmittedChildren > 0) {
            state.Lines.Add(new OutlineLine(Indent(depth + 1) + $"… ещё {node.OmittedChildren} не прочитано", null, false));
        }
    }

    /// <summary>Whether the element takes no place in the outline.</summary>
    private static bool IsHidden(ElementNode node, OutlineOptions options)
    {
        var attributes = node.Attributes;
        if (HiddenRoles.Contains(attributes.Role)) {
            return true; // Codex never shows these roles at all
        }
        // Menu elements are never hidden for their frame
        var isMenuInternal = options.IsMenu || ElementAttributes.MenuRoles.Contains(attributes.Role);
        // Both sides must be non-positive to hide an element, so a frame of 0×20 is still shown.
        if (!isMenuInternal && attributes.Frame is { } frame && (frame.Width <= 0 && frame.Height <= 0)) {
            return true; // display:none: AX reports a zero-size frame and no position
        }
        var hasLabel = attributes.OwnLabel != null;
        switch (attributes.Role) {
        case "AXImage" when !hasLabel && !attributes.Has("AXPress"):
            return node.Children.Count == 0; // an image without a caption, button or children: decoration
        case "AXStaticText" when !hasLabel:
            return node.Children.Count == 0; // an empty text run: Safari's inline wrappers around reader text
        // A childless item without a label is hidden only when nothing under it went unread.
        case "AXMenuItem" when !hasLabel && node.Children.Count == 0:
            return node.OmittedChildren == 0;
        default:
            return false;
        }
    }

    /// <summary>Whether the element only wraps its single child and says nothing itself.</summary>
    private static bool IsTransparent(ElementNode node, string label)
    {
        var attributes = node.Attributes;
        if (!ContainerRoles.Contains(attributes.Role) || node.OmittedChildren != 0) {
            return false;
        }
        return label.Length == 0 && !attributes.Has("AXPress") && !attributes.Has("AXOpen")
            && attributes.Settable == ElementSettable.None && !attributes.IsFocused;
    }

    /// <summary>One element: its token, role, label, state and actions.</summary>
    private static string Line(ElementNode node, string label, bool reference, OutlineOptions options, int? valueLength = null)
    {
        if (valueLength is { } overrideLength) {
            // The with-expression changes a copy, so the caller's options keep their ValueLength.
            options = options with { ValueLength = overrideLength };
        }
        var attributes = node.Attributes;
        var secretKind = SecureFields.Kind(attributes); // secret values never travel
        var parts = new List<string>();
        if (reference) {
            parts.Add(node.Token.Ref);
        }
        // The part order is fixed: token, role, quoted label, "= value", "-> url", (flags),
        // [actions].
        parts.Add(attributes.DisplayRole);
        if (label.Length > 0) {
            parts.Add(ScreenText.Quoted(label, options.LabelLength));
        }
        if (secretKind == null && ShownValue(attributes, label, options) is { } value) {
            parts.Add("= " + value);
        }
        if (!string.IsNullOrEmpty(attributes.Url) && attributes.Role is "AXLink" or "AXWebArea") {
            parts.Add("-> " + ScreenText.Quoted(attributes.Url, options.UrlLength));
        }
        var flags = new List<string>();
        if (secretKind != null) {
            flags.Add("secure");
        }
        if (!attributes.IsEnabled) {
            flags.Add("disabled");
        }
        if (attributes.IsFocused) {
            flags.Add("focused");
        }
        if (attributes.IsSelected) {
            flags.Add("selected");
        }
        if (attributes.IsTextInput && secretKind == null && !attributes.Settable.HasFlag(ElementSettable.Value)) {
            flags.Add("readonly");
        }
        if (flags.Count > 0) {
            parts.Add($"({string.Join(", ", flags)})");
        }
        var actions = new List<string>();
        // A secure field lists no actions at all, so the only way to tell it apart is the "secure"
        // flag.
        if (secretKind == null) {
            // Roles in PressRoles never list press, even when they report AXPress.
            if (attributes.Has("AXPress") && !ElementAttributes.PressRoles.Contains(attributes.Role)) {
                actions.Add("press");
            }
            if (attributes.Settable.HasFlag(ElementSettable.Selected)) {
                actions.Add("select");
            }
            if (attributes.Has("AXOpen")) {
                actions.Add("open");
            }
            if (attributes.Has("AXIncrement")) {
                actions.Add("increment");
            }
        }
        if (actions.Count > 0) {
            parts.Add($"[{string.Join(" ", actions)}]");
        }
        return string.Join(" ", parts);
    }

    /// <summary>An element's state or value as the outline shows it.</summary>
    private static string? ShownValue(ElementAttributes attributes, string label, OutlineOptions options)
    {
        if (ElementAttributes.ToggleRoles.Contains(attributes.Role) || attributes.Subrole is "AXSwitch" or "AXToggle") {
            // Any toggle value other than 1, 0 or 2 shows no value at all.
            return attributes.Value switch {
                "1" => "on",
                "0" => "off",
                "2" => "mixed",
                _ => null,
            };
        }
        if (attributes.IsTextInput) {
            // An empty field still shows as a quoted empty value. The missing value is how an
            // empty field is told apart from one with no value shown.
            return ScreenText.Quoted(attributes.Value ?? "", options.ValueLength); // always shown
        }
        if (string.IsNullOrEmpty(attributes.Value) || ElementAttributes.TextRoles.Contains(attributes.Role)) {
            return null; // a text element's value restates its label
        }
        var cleaned = ScreenText.Clean(attributes.Value!, options.ValueLength);
        if (cleaned.Length == 0 || cleaned == ScreenText.Clean(label, options.ValueLength)) {
            return null;
        }
        return ValueRoles.Contains(attributes.Role) || attributes.Settable.HasFlag(ElementSettable.Value)
            || ScreenText.Count(attributes.Value!) <= 40
            ? ScreenText.Quoted(attributes.Value!, options.ValueLength) : null;
    }

    private static bool MarkMatches(ElementNode node, ref RenderState state)
    {
        if (IsHidden(node, state.Settings)) {
            return false;
        }
        // A secret value is left out of the searched text so that a query cannot match on it.
        var own = Label(node) + " " + (SecureFields.Kind(node.Attributes) != null ? "" : node.Attributes.Value ?? "")
            + " " + node.Attributes.DisplayRole + " " + (node.Attributes.Identifier ?? "");
        var hit = ScreenText.Folded(own).Contains(state.Needle!, StringComparison.Ordinal);
        // Every child is visited, even after a hit. Stopping early would leave matching
        // descendants off OnPath.
        foreach (var child in node.Children) {
            if (MarkMatches(child, ref state)) {
                hit = true;
            }
        }
        if (hit) {
            state.OnPath.Add(node.Token);
        }
        return hit;
    }

    /// <summary>
    /// The indent is capped at 24 spaces, so all levels from 24 down look alike.
    /// </summary>
    internal static string Indent(int depth) => new string(' ', Math.Min(depth, 24));
}
