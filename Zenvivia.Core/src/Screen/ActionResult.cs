namespace Zenvivia.Core.Screen;

/// <summary>
/// What `screen.click_text` returns: what was done and which rung of proof
/// confirmed it, with optional details about the element, focus and window.
/// </summary>
public sealed record ActionResult(string Done, int Rung)
{
    /// <summary>
    /// Null unless set by an initializer; only Done and Rung are required.
    /// </summary>
    public string? Element { get; init; }

    public string? Focused { get; init; }

    public string? WindowTitle { get; init; }

    public string? Note { get; init; }
}
