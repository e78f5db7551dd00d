namespace Zenvivia.Core.Screen;

using Zenvivia.Core.Chat;

/// <summary>What an action means to the accessibility API. AXPress is what a click is.</summary>
public static class ElementActions
{
    /// <summary>The accessibility name an action performs, or null when Screen performs it some other
    /// way.</summary>
    public static string? AccessibilityAction(this ElementAction action) => action switch
    {
        ElementAction.Press => "AXPress",
        ElementAction.Open => "AXOpen",
        ElementAction.Menu => "AXShowMenu",
        ElementAction.Show => "AXScrollToVisible",
        ElementAction.Increment => "AXIncrement",
        ElementAction.Decrement => "AXDecrement",
        ElementAction.Confirm => "AXConfirm",
        ElementAction.Cancel => "AXCancel",
        _ => null,
    };

    /// <summary>The actions the describe outline is allowed to offer as next moves: ones that open,
    /// raise, or move attention without committing anything the middleware would have to undo.
    /// Press, increment, decrement and confirm all commit: press activates a control,
    /// and on a sheet confirm accepts one. An outline listing confirm as a next move read as an
    /// invitation to accept sheets. Everything that commits goes through screen automate.</summary>
    public static bool IsHarmless(this ElementAction action) => action is
        ElementAction.Open or ElementAction.Menu or ElementAction.Show or ElementAction.Cancel;

    /// <summary>The action as the middleware names it: the lowercase name screen automate's action
    /// step parses, and the name the Zenvivia action catalog lists. Reads the same printed name
    /// screen actions prints, so the two cannot drift.</summary>
    public static string WireName(this ElementAction action) => RawValues.RawValue(action);
}

/// <summary>Which outline a describe produces.</summary>
public sealed record DescribeRequest(WindowRef Window, DescribeScope Scope = DescribeScope.Window, ElementToken? Root = null, string? Query = null);

/// <summary>What a snapshot asks of a window.</summary>
public sealed record SnapshotRequest(WindowRef Window, bool IncludeImage = true);
