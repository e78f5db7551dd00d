using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Zenvivia.Core.Local;

/// <summary>
/// Что главное приложение делает прямо сейчас — для строки состояния на вкладке «Устройства».
/// </summary>
public abstract record RunningPhase {
    public sealed record Checking : RunningPhase;

    /// <summary>
    /// The only phase that carries data: the id of the request awaiting approval.
    /// </summary>
    public sealed record WaitingForApproval( string RequestId ) : RunningPhase;

    public sealed record Running : RunningPhase;

    public sealed record Paused : RunningPhase;
}
