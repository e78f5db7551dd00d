/*
 * Wraps a command to run under the macOS sandbox program, with a profile built from the
 * configuration and the original command passed after it. Nothing here keeps state, so the lease,
 * release and recovery have nothing to undo.
 */
using System.Diagnostics.CodeAnalysis;

namespace Zenvivia.Core.Local;

/// <summary>
/// Песочница macOS для команд: команда запускается через системную программу песочницы с профилем из рациона.
/// </summary>
internal sealed class SeatbeltSandbox : ISandbox
{
    public SandboxFacts Facts => SandboxFacts.Seatbelt;

    public SandboxedCommand Confine(SandboxConfiguration configuration, CommandSpec command)
    {
        // Throws before launch, so the command never runs unconfined.
        if (!File.Exists(Sandbox.Executable))
        {
            throw new SandboxException("нет программы песочницы " + Sandbox.Executable);
        }

        // The original executable goes first among the trailing arguments, so the sandbox program
        // runs it with its own arguments after "-p" and the profile.
        var confined = command with
        {
            Executable = Sandbox.Executable,
            Arguments = Sandbox.Arguments(configuration, new[] { command.Executable } .Concat(command.Arguments)),
        };
        return new SandboxedCommand(confined, new NoLease());
    }

    public void Release(string? workspace = null) { }

    public void Recover() { }

    /// <summary>
    /// The profile is passed inline on each call, so the lease frees nothing.
    /// </summary>
    private sealed class NoLease : IDisposable
    {
        public void Dispose() { }
    }
}
