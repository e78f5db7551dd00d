namespace Zenvivia.UI.Design;

/// <summary>What the orb shows: each state has its own dot pattern.</summary>
public enum OrbState
{
    Working,
    Searching,
    Solving,
    Composing,
    Breathing,
}
