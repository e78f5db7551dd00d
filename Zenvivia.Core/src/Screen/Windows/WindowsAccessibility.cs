/*
 * Exposes the UI Automation tree of a chosen process as opaque element tokens, and reads and acts
 * on the elements behind them. Each public method runs its work through `uia.RunAsync`. It turns
 * incoming tokens back into COM elements with `Element` and hands results out as tokens made by
 * `Token`. `elements`, `childCache` and the `unnamed` counter are shared state guarded by `gate`.
 * An attribute read also walks and caches the element's children, so the next `ChildrenAsync` on
 * that element is served once from that list instead of walking again. Most failures surface as
 * `SystemFailure`, though `SettableAsync` and `ParentAsync` turn them into `None` or `null`.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using static Zenvivia.Core.Screen.Windows.NativeMethods;
using static Zenvivia.Core.Screen.Windows.UiaInterop;

namespace Zenvivia.Core.Screen.Windows;

/// The inspection lane over UI Automation.
[SupportedOSPlatform("windows")]
sealed class WindowsAccessibility : IAccessibilitySystem
{
    /// <summary>
    /// Upper bound on the children `Read` walks when it counts them. It is also the most tokens a
    /// cached child list can hold, so a cache hit in `ChildrenAsync` never returns more than this
    /// many.
    /// </summary>
    const int ChildProbe = 301;

    readonly UiaThread uia = new();
    readonly Lock gate = new();
    /// <summary>
    /// Maps element keys (joined runtime ids, or the `?n` fallbacks) to tokens, with capacity 20000
    /// and ordinal comparison; `Token` prunes `elements` against whatever this table still
    /// resolves.
    /// </summary>
    readonly HandleTable<string> handles = new(20000, StringComparer.Ordinal);
    /// <summary>
    /// Live COM element for each token's raw value. It grows until it passes twice the handle
    /// capacity, then drops entries whose token the handle table no longer accepts.
    /// </summary>
    readonly Dictionary<ulong, IUIAutomationElement> elements = [];
    /// <summary>
    /// Child tokens gathered during an attribute read, keyed by the parent's raw token.
    /// `ChildrenAsync` removes an entry when it uses it, and `Read` clears the whole dictionary
    /// once it holds more than 4000 entries.
    /// </summary>
    readonly Dictionary<ulong, List<ElementToken>> childCache = [];
    /// <summary>
    /// Source of keys for elements without a usable runtime id, so each such element gets a new key
    /// ("?0", "?1", …) rather than sharing one.
    /// </summary>
    long unnamed;

    /// <summary>
    /// Created on first use from the UI Automation class id; a null instance is turned into a
    /// failure rather than cached.
    /// </summary>
    IUIAutomation Automation =>
        automation ??= (IUIAutomation?)Activator.CreateInstance(Type.GetTypeFromCLSID(Uia.AutomationClass, true)!)
            ?? throw SystemFailure.Failed("UI Automation недоступна");

    /// <summary>
    /// Control-view walker, cached after first use and shared by `Children` and `ParentAsync`.
    /// </summary>
    IUIAutomationTreeWalker Walker => walker ??= Automation.ControlViewWalker;
    IUIAutomation? automation;
    IUIAutomationTreeWalker? walker;

    ElementToken Token(IUIAutomationElement element)
    {
        string key;
        try
        {
            // The runtime id is joined with dots, e.g. [42, 7, 3] becomes "42.7.3". The same
            // element therefore passes the same key to `handles.Token` on each read.
            var runtime = element.GetRuntimeId();
            key = runtime is { Length: > 0 } ? string.Join('.', runtime) : "";
        }
        catch (COMException) { key = ""; }
        using var hold = gate.EnterScope();
        // Done under `gate` so two concurrent callers never take the same fallback number.
        if (key.Length == 0) key = "?" + unnamed++;
        var token = handles.Token(key);
        // A later read of the same key replaces the stored COM element for that token.
        elements[token.Raw] = element;
        // Pruning runs only past 40000 entries, removing every element whose token the handle
        // table no longer resolves.
        if (elements.Count > handles.Capacity * 2)
            foreach (var raw in elements.Keys.Where(raw => !handles.TryElement(new ElementToken(raw), out _)).ToList())
                elements.Remove(raw);
        return token;
    }

    IUIAutomationElement Element(ElementToken token)
    {
        using var _ = gate.EnterScope();
        // A token with no stored element, for example one pruned above, fails as `Gone` rather
        // than returning null.
        return elements.TryGetValue(token.Raw, out var element) ? element : throw SystemFailure.Gone();
    }

    IUIAutomationElement WindowElement(nint window)
    {
        // The owning process is checked before UI Automation is asked for the window, so an
        // unreachable process fails as `Elevated`.
        GetWindowThreadProcessId(window, out var pid);
        if (ProcessInfo.IsOutOfReach(pid)) throw SystemFailure.Elevated();
        return Automation.ElementFromHandle(window) ?? throw SystemFailure.Gone();
    }

    public Task<IReadOnlyList<ElementToken>> WindowsAsync(int pid, CancellationToken cancellation = default) =>
        uia.RunAsync<IReadOnlyList<ElementToken>>(() =>
        {
            if (ProcessInfo.IsOutOfReach((uint)pid)) throw SystemFailure.Elevated();
            // Every top-level window of the process is turned into a token; a failure on any one
            // window fails the whole call.
            return [.. WindowsWindows.TopLevel()
                .Where(window => window.Pid == pid)
                .Select(window => Token(WindowElement(WindowHandle(window.Id))))];
        }, cancellation);

    public Task<ElementToken?> FocusedWindowAsync(int pid, CancellationToken cancellation = default) =>
        uia.RunAsync<ElementToken?>(() =>
        {
            // Only the foreground window counts, and only when the given process owns it;
            // otherwise the result is null.
            var window = GetForegroundWindow();
            if (window == 0) return null;
            if (WindowsWindows.OwnerPid(window) != pid) return null;
            return Token(WindowElement(window));
        }, cancellation);

    public Task<ElementToken?> MenuBarAsync(int pid, CancellationToken cancellation = default) =>
        uia.RunAsync<ElementToken?>(() =>
        {
            // Only the first top-level window of the process is searched.
            var window = WindowsWindows.TopLevel().FirstOrDefault(item => item.Pid == pid);
            if (window is null) return null;
            var root = WindowElement(WindowHandle(window.Id));
            var frontier = new List<IUIAutomationElement> { root };
            // Breadth-first search three levels deep, taking at most 60 children per node. The
            // first menu bar that is not the system menu or title bar wins.
            for (var depth = 0; depth < 3; depth++)
            {
                var next = new List<IUIAutomationElement>();
                foreach (var node in frontier)
                    foreach (var child in Children(node, 60))
                    {
                        if (Number(child, UIA_ControlTypePropertyId) == UIA_MenuBarControlTypeId
                            && Text(child, UIA_AutomationIdPropertyId) is not ("SystemMenuBar" or "TitleBar"))
                            return Token(child);
                        next.Add(child);
                    }
                frontier = next;
            }
            return null;
        }, cancellation);

    public Task<ElementToken?> FocusedElementAsync(int pid, CancellationToken cancellation = default) =>
        uia.RunAsync<ElementToken?>(() =>
        {
            // The focus may be anywhere on the desktop, so an element that belongs to another
            // process yields null.
            var focused = Automation.GetFocusedElement();
            return focused is null || Number(focused, UIA_ProcessIdPropertyId) != pid ? null : Token(focused);
        }, cancellation);

    public Task<ElementToken?> ElementAtAsync(ScreenPoint point, int pid, CancellationToken cancellation = default) =>
        uia.RunAsync<ElementToken?>(() =>
        {
            // Coordinates are truncated toward zero, so 10.9 becomes 10.
            var element = Automation.ElementFromPoint(new Point { X = (int)point.X, Y = (int)point.Y });
            return element is null || Number(element, UIA_ProcessIdPropertyId) != pid ? null : Token(element);
        }, cancellation);

    public Task<ElementAttributes> AttributesAsync(ElementToken element, CancellationToken cancellation = default) =>
        uia.RunAsync(() => UiaElementMap.Attributes(Read(element, true)), cancellation);

    public async Task<ElementSettable> SettableAsync(ElementSettable candidates, ElementToken element,
        CancellationToken cancellation = default)
    {
        // Any `SystemFailure`, including a gone token, reports that nothing is settable.
        try
        {
            return await uia.RunAsync(() =>
                UiaElementMap.Settable(Read(element, countChildren: false), candidates), cancellation)
                .ConfigureAwait(false);
        }
        catch (SystemFailure) { return ElementSettable.None; }
    }

    public Task<IReadOnlyList<ElementToken>> ChildrenAsync(ElementToken element, int limit,
        CancellationToken cancellation = default) =>
        uia.RunAsync<IReadOnlyList<ElementToken>>(() =>
        {
            // A cached list is used once and removed. A later call for the same element walks the
            // tree live.
            using (gate.EnterScope())
                if (childCache.Remove(element.Raw, out var cached))
                    return [.. cached.Take(limit)];
            // No cache entry: walk the children now, registering each as a token.
            return [.. Children(Element(element), limit).Select(Token)];
        }, cancellation);

    public async Task<ElementToken?> ParentAsync(ElementToken element, CancellationToken cancellation = default)
    {
        try
        {
            // A missing token or a failed walk reports no parent instead of failing.
            return await uia.RunAsync<ElementToken?>(() =>
            {
                var parent = Walker.GetParentElement(Element(element));
                return parent is null ? null : Token(parent);
            }, cancellation).ConfigureAwait(false);
        }
        catch (SystemFailure) { return null; }
    }

    /// The probe's count makes the map's truncation flag exact instead of a guess.
    UiaElementData Read(ElementToken token, bool countChildren)
    {
        var element = Element(token);
        var controlType = Number(element, UIA_ControlTypePropertyId);
        var isPassword = Flag(element, UIA_IsPasswordPropertyId);
        var children = 0;
        if (countChildren)
        {
            // Tokenising each child here registers it in `elements`, so the cached tokens resolve
            // later.
            var found = Children(element, ChildProbe).Select(Token).ToList();
            children = found.Count;
            using var _ = gate.EnterScope();
            // The cache is emptied wholesale rather than trimmed, then this element's list is
            // added.
            if (childCache.Count > 4000) childCache.Clear();
            // An empty result is not cached, so `ChildrenAsync` walks again for childless
            // elements.
            if (found.Count > 0) childCache[token.Raw] = found;
        }
        // The value text is withheld for password fields. A missing value or range pattern counts
        // as read-only, and a range value is kept only when the property comes back as a double.
        return new UiaElementData
        {
            ControlType = controlType,
            Name = Text(element, UIA_NamePropertyId),
            LocalizedControlType = Text(element, UIA_LocalizedControlTypePropertyId),
            AutomationId = Text(element, UIA_AutomationIdPropertyId),
            ClassName = Text(element, UIA_ClassNamePropertyId),
            HelpText = Text(element, UIA_HelpTextPropertyId),
            FrameworkId = Text(element, UIA_FrameworkIdPropertyId),
            Value = Flag(element, UIA_IsValuePatternAvailablePropertyId) && !isPassword
                ? Text(element, UIA_ValueValuePropertyId) : null,
            IsValueReadOnly = !Flag(element, UIA_IsValuePatternAvailablePropertyId)
                              || Flag(element, UIA_ValueIsReadOnlyPropertyId),
            RangeValue = Flag(element, UIA_IsRangeValuePatternAvailablePropertyId)
                         && element.GetCurrentPropertyValue(UIA_RangeValueValuePropertyId) is double value
                ? value : null,
            IsRangeReadOnly = !Flag(element, UIA_IsRangeValuePatternAvailablePropertyId)
                              || Flag(element, UIA_RangeValueIsReadOnlyPropertyId),
            ToggleState = Flag(element, UIA_IsTogglePatternAvailablePropertyId)
                ? Number(element, UIA_ToggleToggleStatePropertyId) : null,
            Frame = Frame(element),
            IsEnabled = Flag(element, UIA_IsEnabledPropertyId),
            IsFocused = Flag(element, UIA_HasKeyboardFocusPropertyId),
            IsFocusable = Flag(element, UIA_IsKeyboardFocusablePropertyId),
            IsSelected = Flag(element, UIA_SelectionItemIsSelectedPropertyId),
            IsPassword = isPassword,
            HasInvoke = Flag(element, UIA_IsInvokePatternAvailablePropertyId),
            HasToggle = Flag(element, UIA_IsTogglePatternAvailablePropertyId),
            HasSelectionItem = Flag(element, UIA_IsSelectionItemPatternAvailablePropertyId),
            HasExpandCollapse = Flag(element, UIA_IsExpandCollapsePatternAvailablePropertyId),
            HasScrollItem = Flag(element, UIA_IsScrollItemPatternAvailablePropertyId),
            HasValue = Flag(element, UIA_IsValuePatternAvailablePropertyId),
            HasRangeValue = Flag(element, UIA_IsRangeValuePatternAvailablePropertyId),
            LegacyDefaultAction = Flag(element, UIA_IsLegacyIAccessiblePatternAvailablePropertyId)
                ? Text(element, UIA_LegacyIAccessibleDefaultActionPropertyId) : null,
            ChildCount = children,
        };
    }

    /// A top-level window takes its frame from the native handle; anything else
    /// falls back to the bounding rectangle.
    static ScreenRect? Frame(IUIAutomationElement element)
    {
        // The element counts as top-level when it has a native handle that is its own root
        // ancestor.
        var handle = Number(element, UIA_NativeWindowHandlePropertyId);
        if (handle != 0 && GetAncestor(handle, GetAncestor_Root) == handle)
            return WindowsWindows.FrameOf(handle);
        // UI Automation's bounding rectangle arrives as four doubles (left, top, width, height).
        // It is passed through in that order, and any other shape gives null.
        return element.GetCurrentPropertyValue(UIA_BoundingRectanglePropertyId) is double[] { Length: 4 } rect
            ? new ScreenRect(rect[0], rect[1], rect[2], rect[3]) : null;
    }

    /// <summary>
    /// Follows the walker's sibling chain from the first child and stops at `limit`. A limit of
    /// zero or less returns an empty list after one first-child query.
    /// </summary>
    List<IUIAutomationElement> Children(IUIAutomationElement parent, int limit)
    {
        var result = new List<IUIAutomationElement>();
        for (var child = Walker.GetFirstChildElement(parent);
             child is not null && result.Count < limit;
             child = Walker.GetNextSiblingElement(child))
            result.Add(child);
        return result;
    }

    /// <summary>
    /// Empty strings and non-string values both come back as null.
    /// </summary>
    static string? Text(IUIAutomationElement element, int property) =>
        element.GetCurrentPropertyValue(property) is string { Length: > 0 } text ? text : null;

    /// <summary>
    /// Anything other than a boxed `true`, including a missing property, reads as false.
    /// </summary>
    static bool Flag(IUIAutomationElement element, int property) =>
        element.GetCurrentPropertyValue(property) is bool value && value;

    /// <summary>
    /// Missing or other-typed values read as 0. Long and native-int values, such as window handles,
    /// are cast down to `int`.
    /// </summary>
    static int Number(IUIAutomationElement element, int property) => element.GetCurrentPropertyValue(property) switch
    {
        int value => value,
        long value => (int)value,
        nint value => (int)value,
        _ => 0,
    };

    /// <summary>
    /// A pattern object of the wrong type, or none at all, fails as `NotSupported`.
    /// </summary>
    static T Pattern<T>(IUIAutomationElement element, int patternId) where T : class =>
        element.GetCurrentPattern(patternId) as T ?? throw SystemFailure.NotSupported();

    /// The order the platform offers: invoke before toggle before selection, so the
    /// default does what pressing does almost everywhere.
    static void Press(IUIAutomationElement element)
    {
        // Selection is used only for radio buttons and tab items. Expand/collapse only ever
        // expands, and the legacy default action is the last resort.
        if (Flag(element, UIA_IsInvokePatternAvailablePropertyId)) { Pattern<IUIAutomationInvokePattern>(element, UIA_InvokePatternId).Invoke(); return; }
        if (Flag(element, UIA_IsTogglePatternAvailablePropertyId)) { Pattern<IUIAutomationTogglePattern>(element, UIA_TogglePatternId).Toggle(); return; }
        if (Flag(element, UIA_IsSelectionItemPatternAvailablePropertyId)
            && Number(element, UIA_ControlTypePropertyId) is UIA_RadioButtonControlTypeId or UIA_TabItemControlTypeId)
        { Pattern<IUIAutomationSelectionItemPattern>(element, UIA_SelectionItemPatternId).Select(); return; }
        if (Flag(element, UIA_IsExpandCollapsePatternAvailablePropertyId)) { Pattern<IUIAutomationExpandCollapsePattern>(element, UIA_ExpandCollapsePatternId).Expand(); return; }
        if (Flag(element, UIA_IsLegacyIAccessiblePatternAvailablePropertyId)) { Pattern<IUIAutomationLegacyIAccessiblePattern>(element, UIA_LegacyIAccessiblePatternId).DoDefaultAction(); return; }
        throw SystemFailure.NotSupported();
    }

    static void Step(IUIAutomationElement element, int direction)
    {
        // Without a double current value the element is not steppable.
        if (element.GetCurrentPropertyValue(UIA_RangeValueValuePropertyId) is not double current)
            throw SystemFailure.NotSupported();
        // A missing or non-positive small change steps by 1. Missing bounds leave the result
        // unclamped in practice.
        var small = element.GetCurrentPropertyValue(UIA_RangeValueSmallChangePropertyId) is double value && value > 0
            ? value : 1;
        var minimum = element.GetCurrentPropertyValue(UIA_RangeValueMinimumPropertyId) as double? ?? double.MinValue;
        var maximum = element.GetCurrentPropertyValue(UIA_RangeValueMaximumPropertyId) as double? ?? double.MaxValue;
        // Example: current 5, small change 2, maximum 6; an increment asks for 7 and the clamp
        // sets 6.
        Pattern<IUIAutomationRangeValuePattern>(element, UIA_RangeValuePatternId)
            .SetValue(Math.Clamp(current + direction * small, minimum, maximum));
    }

    static void Raise(IUIAutomationElement element)
    {
        // Raising needs a live native window handle; elements without one fail as `Gone`.
        var window = Number(element, UIA_NativeWindowHandlePropertyId);
        if (window == 0 || !IsWindow(window)) throw SystemFailure.Gone();
        if (!WindowsApplications.BringForward(window)) throw SystemFailure.NotSupported();
    }

    public Task PerformAsync(string action, ElementToken element, CancellationToken cancellation = default) =>
        uia.RunAsync(() =>
        {
            var target = Element(element);
            switch (action)
            {
                // AXPress and AXOpen share the same press cascade, and any other action name fails
                // as `NotSupported`.
                case "AXRaise": Raise(target); break;
                case "AXPress":
                case "AXOpen": Press(target); break;
                case "AXScrollToVisible":
                    Pattern<IUIAutomationScrollItemPattern>(target, UIA_ScrollItemPatternId).ScrollIntoView();
                    break;
                case "AXIncrement":
                case "AXDecrement":
                    Step(target, action == "AXIncrement" ? 1 : -1);
                    break;
                default: throw SystemFailure.NotSupported();
            }
            return true;
        }, cancellation);

    public Task SetTextAsync(string text, ElementSettable attribute, ElementToken element,
        CancellationToken cancellation = default) =>
        uia.RunAsync(() =>
        {
            // Only the `Value` attribute can take text, and password fields are refused before the
            // value pattern is touched.
            if (attribute != ElementSettable.Value) throw SystemFailure.NotSupported();
            var target = Element(element);
            if (Flag(target, UIA_IsPasswordPropertyId)) throw SystemFailure.NotSupported();
            Pattern<IUIAutomationValuePattern>(target, UIA_ValuePatternId).SetValue(text);
            return true;
        }, cancellation);

    public Task SetFlagAsync(bool flag, ElementSettable attribute, ElementToken element,
        CancellationToken cancellation = default) =>
        uia.RunAsync(() =>
        {
            var target = Element(element);
            switch (attribute)
            {
                // Only setting a flag to true is supported; false for Selected or Focused falls
                // through to `NotSupported`.
                case ElementSettable.Selected when flag:
                    Pattern<IUIAutomationSelectionItemPattern>(target, UIA_SelectionItemPatternId).Select();
                    break;
                case ElementSettable.Focused when flag:
                    target.SetFocus();
                    break;
                default:
                    throw SystemFailure.NotSupported();
            }
            return true;
        }, cancellation);

    public Task SetFrameAsync(ScreenRect frame, ElementToken window, CancellationToken cancellation = default) =>
        uia.RunAsync(() =>
        {
            var handle = Number(Element(window), UIA_NativeWindowHandlePropertyId);
            if (handle == 0 || !IsWindow(handle)) throw SystemFailure.Gone();
            // A minimised window is restored first so that both rectangles below describe the
            // shown window.
            if (IsIconic(handle)) ShowWindow(handle, SwRestore);
            var actual = WindowsWindows.FrameOf(handle);
            GetWindowRect(handle, out var outer);
            // The margins are the gap between the outer window rectangle and the visible frame.
            // Example: outer left 100 and visible left 108 give left = 8, so a requested MinX of
            // 200 is sent as 192, and the width grows by left plus right.
            int left = (int)actual.MinX - outer.Left, top = (int)actual.MinY - outer.Top,
                right = outer.Right - (int)actual.MaxX, bottom = outer.Bottom - (int)actual.MaxY;
            // Move and resize without changing Z order or activating the window. Win32 error 5
            // (access denied) maps to `Elevated`, and any other failure maps to `NotSupported`.
            if (!SetWindowPos(handle, 0, (int)frame.MinX - left, (int)frame.MinY - top,
                    (int)frame.Width + left + right, (int)frame.Height + top + bottom, SwpNoZOrder | SwpNoActivate))
                throw Marshal.GetLastWin32Error() == 5 ? SystemFailure.Elevated() : SystemFailure.NotSupported();
            return true;
        }, cancellation);

    /// <summary>
    /// Disposal releases the automation thread only; cached elements are not cleared here.
    /// </summary>
    public void Dispose() => uia.Dispose();
}
