namespace Zenvivia.Core.Local;

/// <summary>Starts a process in its own group with piped output.</summary>
internal interface IProcessSpawner
{
    ISpawnedProcess Spawn(CommandSpec spec);
}

/// <summary>A started process: its pipes, its wait, its signal and its exit code.</summary>
internal interface ISpawnedProcess : IDisposable
{
    int ProcessId { get; }

    IPipeSource StandardOutput { get; }

    IPipeSource StandardError { get; }

    void WaitForExit();

    void Signal(bool force);

    int Collect();
}

/// <summary>One output pipe: −1 means "nothing yet, retry", 0 means end of stream.</summary>
internal interface IPipeSource : IDisposable
{
    int Read(byte[] buffer, int timeoutMilliseconds);
}

/// <summary>Runs a command to its end with timeout and clipped output.</summary>
internal interface ICommandRunner
{
    Task<CommandOutcome> RunAsync(CommandSpec spec, Action<RunningCommand> onStart, CancellationToken cancellation = default);
}
