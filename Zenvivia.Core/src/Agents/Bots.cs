namespace Zenvivia.Core.Agents;

/// A messenger a bot can be connected in.
public enum BotChannel
{
    Telegram,
    Max,
}

/// The live state of a bot connection.
public enum BotStatus
{
    /// <summary>
    /// A live state that BotsAsync reports, not one the client sets.
    /// </summary>
    Connected,
    Error,
    Disabled,
}

/// How a peer reaches a bot.
public enum PeerRole
{
    Owner,
    Allowed,
    Group,
}
