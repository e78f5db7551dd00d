namespace Zenvivia.UI.Customization;

/// <summary>What the offline demo services answer: filled lists, empty ones, or failures.</summary>
internal enum DemoMode
{
    Filled,
    Empty,
    Failing,
}
