using System.Text.Json.Nodes;

namespace Zenvivia.Core.Agents;

/// <summary>One bot plus its peers.</summary>
public sealed record BotConnection(ChannelBot Bot)
{
    /// <summary>
    /// Empty by default, so ActivePeers and Owner need no null check; with no active owner peer,
    /// Owner is null.
    /// </summary>
    public IReadOnlyList<ChannelPeer> Peers { get; init; } = [];

    /// <summary>Peers that are not revoked.</summary>
    public IReadOnlyList<ChannelPeer> ActivePeers
        => [.. Peers.Where(peer => !peer.IsRevoked)];

    /// <summary>The first active peer with the Owner role.</summary>
    public ChannelPeer Owner => ActivePeers.FirstOrDefault(peer => peer.Role == PeerRole.Owner);

    /// <summary>The connection, or <c>null</c> when the bot is missing or invalid.</summary>
    public static BotConnection FromJson(JsonNode json)
    {
        // Without a usable bot, the whole entry is skipped, even if it lists peers.
        var bot = ChannelBot.FromJson(Json.At(json, "bot"));

        return bot is null ? null : new(bot) { Peers = AgentsJson.Items(json, "peers", ChannelPeer.FromJson) };
    }
}
