namespace Zenvivia.UI.Agents;

/// <summary>
/// The section's screens — flat (no nested routes).
/// </summary>
internal enum RouteKind
{
    /// <summary>The agent list — the default screen.</summary>
    Catalog,

    /// <summary>The agent's own screen.</summary>
    Home,
    
    /// <summary>The agent settings screen.</summary>
    Settings
}

/// <summary>
/// The current screen. For <see cref="RouteKind.Home"/> and <see cref="RouteKind.Settings"/>,
/// <see cref="AgentId"/> is the id of the agent concerned.
/// </summary>
internal readonly record struct AgentsRoute(RouteKind Kind, string? AgentId = null)
{
    /// <summary>The agent list.</summary>
    public static AgentsRoute Catalog => new(RouteKind.Catalog);

    /// <summary>
    /// Home and Settings always carry an agent id; only Catalog leaves it null.
    /// </summary>
    public static AgentsRoute Home(string id) => new(RouteKind.Home, id);
    
    /// <summary>
    /// Two routes with the same kind and id are equal, as for any record struct.
    /// </summary>
    public static AgentsRoute Settings(string id) => new(RouteKind.Settings, id);
}
