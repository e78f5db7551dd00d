namespace Zenvivia.Core.Local;

/// <summary>
/// Refused local work for a reason that is the computer's own
/// (a computer is more than a
/// chat, and a failure which names no parameter must say what is actually
/// going on).
/// </summary>
/// <remarks>
/// Every member of this module which refuses fails with THIS exception rather
/// than <see cref="ArgumentException"/>: the chat's interactive path turns the
/// former into <c>r.criteria_not_met</c> on a named criterion, which is right
/// when the caller passed a bad parameter and wrong when the machine has no
/// folder and no working home area to put one in.
/// </remarks>
public sealed class LocalEnvironmentException : Exception
{
    /// <summary>
    /// Callers branch on this rather than on the message, which is user-facing Russian text.
    /// </summary>
    public Failure Kind { get; }

    /// <summary>
    /// Private, so instances come only from the factory methods below and each Kind always carries
    /// its own fixed message.
    /// </summary>
    private LocalEnvironmentException(Failure kind, string message) : base(message)
    {
        Kind = kind;
    }

    public static LocalEnvironmentException DeviceNotRegistered()
    {
        // Tells the user to sign in, wait for the server link and then choose a folder. There is
        // no device until that sign-in and link happen.
        return new(Failure.DeviceNotRegistered,
            "Этот компьютер ещё не подключён к Кварцлинку. Войдите и дождитесь связи с сервером, затем выберите папку.");
    }

    public static LocalEnvironmentException NetworkIsolationUnavailable()
    {
        // The message says the network stays open for commands, so the refusal never reads as a
        // promise of isolation.
        return new(Failure.NetworkIsolationUnavailable,
            "На этом компьютере закрыть командам сеть нельзя: у системы нет такого средства. Сеть для команд остаётся открытой.");
    }

    public enum Failure
    {
        /// <summary>
        /// Chat workspaces are keyed by device, and there is
        /// no device until the environment has signed in and linked. Creating a
        /// workspace for an unknown id would open one which no later device can
        /// ever reach.
        /// </summary>
        DeviceNotRegistered,

        /// <summary>
        /// No enforcer is available for this operating system
        /// (<see cref="INetworkIsolationEnforcer.Available"/> is false).
        /// Requirement 8.2: the runner may start without isolation on a machine
        /// which offers none, but NO surface — chat included — may then promise
        /// that a command cannot see the network. A viewer's request is refused
        /// rather than silently dropping the protection they asked for.
        /// </summary>
        NetworkIsolationUnavailable
    }
}
