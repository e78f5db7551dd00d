using Zenvivia.Core.Projects;

namespace Zenvivia.UI.Projects;

/// <summary>
/// One command executed through the remote project terminal, from request to result.
/// </summary>
public sealed record TerminalEntry(int Id, string Command, string Directory)
{
    /// <summary>
    /// Finished execution result when the request has not failed before reaching the service.
    /// </summary>
    public ExecResult? Result { get; init; }

    /// <summary>
    /// User-facing error when the request could not be completed.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// True while the request has neither a result nor an error.
    /// </summary>
    public bool IsRunning => Result == null && Error == null;

    /// <summary>
    /// True when execution failed on either the HTTP layer or the remote shell itself.
    /// </summary>
    public bool IsFailed => Error != null || (Result is { } done && (done.ExitCode != 0 || done.TimedOut));

    /// <summary>
    /// Combined terminal output shown as plain input/output text rather than styled response content.
    /// </summary>
    public string Output => Result == null ? Error ?? "" : WorkspaceRules.ExecOutput(Result);
}
