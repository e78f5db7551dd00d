namespace Zenvivia.UI.Kit;

/// <summary>One choice of a <see cref="MenuPicker"/>: the id handed back and the label shown.</summary>
public sealed record PickerOption(string? Id, string Label);
