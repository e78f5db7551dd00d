using System.Text.Json.Nodes;

namespace Zenvivia.Core.Agents;

// Mapping between bot channels and agent channels.
public static class AgentChannels
{
    /// <summary>
    /// Every channel other than Telegram is titled MAX.
    /// </summary>
    public static string Title(this BotChannel channel) =>
        channel == BotChannel.Telegram ? "Telegram" : "MAX";

    /// <summary>
    /// Agent channels other than Telegram and Max have no bot channel and give null.
    /// </summary>
    public static BotChannel? Bot(this AgentChannel channel) =>
        channel switch
        {
            AgentChannel.Telegram => BotChannel.Telegram,
            AgentChannel.Max => BotChannel.Max,
            _ => null,
        };

    /// <summary>
    /// Every bot channel other than Telegram maps to Max.
    /// </summary>
    public static AgentChannel Channel(this BotChannel channel) =>
        channel == BotChannel.Telegram ? AgentChannel.Telegram : AgentChannel.Max;
}

// One entry of an agent's integrations: an integration id with its access and connection.
public sealed record AgentIntegration(
    string IntegrationId,
    IntegrationAccess Access,
    IntegrationConnection Connection
)
{
    // Identity of the pinned integration: a connection qualifies its id.
    public string Key => AgentsRaw.Raw(Connection) + ":" + IntegrationId;

    public JsonObject ToJson() =>
        new()
        {
            ["integration_id"] = IntegrationId,
            ["access"] = AgentsRaw.Raw(Access),
            ["connection"] = AgentsRaw.Raw(Connection),
        };

    /// <summary>
    /// The id and the connection are required, otherwise null. A missing or unreadable access falls
    /// back to the enum's default value.
    /// </summary>
    public static AgentIntegration? FromJson(JsonNode? json) =>
        AgentsJson.Filled(json, "integration_id") is { } id
        && AgentsJson.Enum<IntegrationConnection>(json, "connection") is { } connection
            ? new AgentIntegration(
                id,
                AgentsJson.Enum<IntegrationAccess>(json, "access") ?? default,
                connection
            )
            : null;
}

// The schedule sub-profile of a timed trigger — heartbeat or cron.
public sealed record AgentSchedule(string Kind)
{
    public string? Cron { get; init; }
    public int? IntervalMinutes { get; init; }

    /// <summary>
    /// Any other kind string counts as inactive.
    /// </summary>
    public bool IsActive => Kind is "heartbeat" or "cron";

    /// <summary>
    /// A record without a kind gives null. Cron and interval are read independently, and either may
    /// be null.
    /// </summary>
    public static AgentSchedule? FromJson(JsonNode? json) =>
        AgentsJson.Filled(json, "kind") is not { } kind ? null : new AgentSchedule(kind)
        {
            Cron = AgentsJson.Filled(json, "cron"),
            IntervalMinutes = AgentsJson.Whole(json, "interval_minutes"),
        };
}
