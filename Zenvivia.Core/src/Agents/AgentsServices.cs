namespace Zenvivia.Core.Agents;

/// <summary>Per-server agents services: the agents API and the directory over one
/// <see cref="ApiClient"/>, with the origin of that server.</summary>
public sealed record AgentsServices(IAgentsApi Agents, IAgentsDirectory Directory, string ServerOrigin = "")
{
    /// <summary>The services of one verified server connection.</summary>
    public static AgentsServices Over(ApiClient api) =>
        new(new AgentsApi(api), new AgentsDirectory(api), Origin(api.Server.Url("/")));

    /// <summary>The scheme, host and port of a server origin without a trailing slash.</summary>
    public static string Origin(Uri url) => url.AbsoluteUri.TrimEnd('/');
}
