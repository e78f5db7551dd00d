namespace Zenvivia.UI.Design;

/// <summary>One choice of a menu field: the raw value, the label shown, and whether it can be picked.</summary>
public sealed record MenuOption(string Value, string Label, bool IsDisabled = false);
