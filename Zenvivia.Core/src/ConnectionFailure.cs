namespace Zenvivia.Core;

/// <summary>Why the service could not be reached.</summary>
public enum ConnectionFailure
{
    /// <summary>
    /// Offline is the first member, so it is the default value.
    /// </summary>
    Offline,
    TimedOut,
    Lost,
    Unreachable
}
