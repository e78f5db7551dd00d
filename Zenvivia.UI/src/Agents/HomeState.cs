namespace Zenvivia.UI.Agents;

/// <summary>Where the agent home's load stands; <see cref="Missing"/> is an agent the server does not know.</summary>
public enum HomeState
{
    Loading,
    Loaded,
    Failed,
    Missing,
}
