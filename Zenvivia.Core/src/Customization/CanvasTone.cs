namespace Zenvivia.Core.Customization;

/// The color role of a node on a scenario canvas.
public enum CanvasTone
{
    /// <summary>
    /// A color role only. It carries no node behaviour.
    /// </summary>
    Input,
    Action,
    Branch,
    Result,
    Step,
}
