namespace Zenvivia.UI.Kit;

/// <summary>One choice of a select field: the id, the label and an optional caption under it.</summary>
public sealed record SelectOption(string Id, string Label, string? Caption = null);
