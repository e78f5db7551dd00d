namespace Zenvivia.UI.Local;

/// <summary>A request to give a folder full access, which the person confirms first.</summary>
/// <param name="IsDefault">Whether the folder is the default one.</param>
/// <param name="Confirm">Gives the access once the person agreed.</param>
public sealed record FullAccessOffer(bool IsDefault, Action Confirm);
