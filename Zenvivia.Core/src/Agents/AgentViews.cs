using System.Text.Json.Nodes;

namespace Zenvivia.Core.Agents;

/// <summary>What an agent for the caller can have at all: the connection channels, the API (direct or gateway keys) and the proactive mode.</summary>
public sealed record AgentCapabilities
{
    /// <summary>Proactive mode is allowed for agents of this user.</summary>
    public bool Proactive { get; init; } = true;

    /// <summary>The bot channels on offer; a channel the payload never mentioned has no entry.</summary>
    public IReadOnlyDictionary<BotChannel, bool> Channels { get; init; } = new Dictionary<BotChannel, bool>();

    /// <summary>The API is wired up for the user's own agents.</summary>
    public bool Api { get; init; }

    /// <summary>The user routes provider traffic through the API gateway.</summary>
    public bool ApiGatewayKeys { get; init; }

    /// <summary>The gateway base URL; <c>null</c> when there is none.</summary>
    public string? ApiGatewayUrl { get; init; }

    /// <summary>The screen's gate on one of its cards: <c>web</c> always, <c>api</c> on the direct key or any gateway key, a bot on its recorded entry — false when the payload doesn't carry it.</summary>
    public bool IsAvailable(AgentChannel channel) => channel switch
    {
        AgentChannel.Web => true,
        AgentChannel.Api => Api || ApiGatewayKeys,
        AgentChannel.Telegram => Channels.GetValueOrDefault(BotChannel.Telegram),
        _ => Channels.GetValueOrDefault(BotChannel.Max),
    };

    /// <summary>A decoded <c>launchpad</c> result object.</summary>
    public static AgentCapabilities FromJson(JsonNode? json) => new()
    {
        Proactive = AgentsJson.Flag(json, "proactive", false),
        Channels = new Dictionary<BotChannel, bool>(
            from channel in Enum.GetValues<BotChannel>()
            let value = Json.Bool(Json.At(Json.At(json, "channels"), AgentsRaw.Raw(channel)))
            where value is not null
            select new KeyValuePair<BotChannel, bool>(channel, value.Value)),
        Api = AgentsJson.Flag(json, "api", false),
        ApiGatewayKeys = AgentsJson.Flag(json, "api_gateway_keys", false),
        ApiGatewayUrl = AgentsJson.Filled(json, "api_gateway_url"),
    };
}

/// <summary>A built-in toolset to show on an agent: its name, a title and its description.</summary>
public sealed record Toolset(string Name, string Title = "", string Description = "")
{
    /// <summary>
    /// Only the name is required. A reply without one gives no toolset rather than one with an
    /// empty name.
    /// </summary>
    public static Toolset? FromJson(JsonNode? json)
    {
        // The name comes from Filled, so only a present, filled name keeps the entry.
        var name = AgentsJson.Filled(json, "name");
        // Title and description come from Text and fall back to their empty defaults.
        return name is null ? null
            : new Toolset(name, AgentsJson.Text(json, "title"), AgentsJson.Text(json, "description"));
    }
}

/// <summary>One integration offered to an agent: its name, title and description, plus its integration id and the connection kind.</summary>
public sealed record IntegrationOption(string Name)
{
    /// <summary>
    /// Read with Text, so it is "" rather than null when absent.
    /// </summary>
    public string Title { get; init; } = "";

    public string Description { get; init; } = "";

    /// <summary>
    /// Read with Filled, so it stays null unless the payload gives a filled id.
    /// </summary>
    public string? IntegrationId { get; init; }

    /// <summary>
    /// Null when the payload carries no connection value that IntegrationConnection can represent.
    /// </summary>
    public IntegrationConnection? Connection { get; init; }

    /// <summary>
    /// Same rule as Toolset.FromJson: the name alone decides whether an option exists, and every
    /// other field is optional.
    /// </summary>
    public static IntegrationOption? FromJson(JsonNode? json)
    {
        var name = AgentsJson.Filled(json, "name");
        return name is null ? null : new IntegrationOption(name)
        {
            Title = AgentsJson.Text(json, "title"),
            Description = AgentsJson.Text(json, "description"),
            IntegrationId = AgentsJson.Filled(json, "integration_id"),
            Connection = AgentsJson.Enum<IntegrationConnection>(json, "connection"),
        };
    }
}
