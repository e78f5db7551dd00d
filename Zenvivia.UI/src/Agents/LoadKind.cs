namespace Zenvivia.UI.Agents;

/// <summary>The stage of a <see cref="Loadable{T}"/>.</summary>
public enum LoadKind
{
    Idle,
    Loading,
    Loaded,
    Failed,
}
