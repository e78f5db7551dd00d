using System.Diagnostics;

namespace Zenvivia.Core.Local;

/// <summary>Everything <see cref="CommandRunner"/> needs to run one command:
/// an executable plus its argument tail, already resolved.</summary>
internal sealed record CommandSpec
{
    /// <summary>Absolute path to the process image.</summary>
    public required string Executable { get; init; }

    public required IReadOnlyList<string> Arguments { get; init; }

    /// <summary>Verbatim command line, used instead of <see cref="Arguments"/>
    /// when the shell was asked for one string rather than an array.</summary>
    public string? RawArguments { get; init; }

    public required IReadOnlyDictionary<string, string> Environment { get; init; }

    /// <summary>Relative paths resolve here.</summary>
    public required string WorkingDirectory { get; init; }

    /// <summary>
    /// Counted from the start of supervision, after spawning and onStart, not from the call to
    /// RunAsync.
    /// </summary>
    public required TimeSpan Timeout { get; init; }

    /// <summary>Cap on each captured stream; past it the middle is cut out
    /// and the head and tail are kept.</summary>
    public required int OutputLimit { get; init; }

    public bool LowIntegrity { get; init; }
}

/// <summary>What the child did, as observed. A run stopped for exceeding
/// <see cref="CommandSpec.Timeout"/> reports
/// <see cref="CommandRunner.TimeoutExitCode"/>.</summary>
internal sealed record CommandOutcome(
    int ExitCode,
    string Stdout,
    string Stderr,
    bool TimedOut,
    bool Cancelled,
    int DurationMs,
    bool Truncated);

/// <summary>Handle to a launched command, good for asking it and its
/// children to stop.</summary>
internal sealed class RunningCommand
{
    /// <summary>How long a polite stop is given before the forced one.</summary>
    public static readonly TimeSpan KillGrace = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The gate orders the flags against signalling: once reaped is set, the process id may belong
    /// to another process, so no signal may follow.
    /// </summary>
    private ISpawnedProcess process;
    private readonly Lock gate = new();
    private bool reaped;
    private bool stopRequested;
    private bool timedOut;

    public RunningCommand(ISpawnedProcess process) => this.process = process;

    public int ProcessId => process.ProcessId;

    /// <summary>Stops the command at the client's request.</summary>
    public void Stop()
    {
        using (gate.EnterScope()) stopRequested = true;
        TerminateGroup();
    }

    /// <summary>Same escalation, recorded as an exhausted timeout rather than
    /// a kill the client asked for.</summary>
    public void Expire()
    {
        using (gate.EnterScope()) timedOut = true;
        TerminateGroup();
    }

    /// <summary>
    /// Both flags can be set; the outcome then reports the timeout and not a cancellation.
    /// </summary>
    public bool WasStopped { get { using (gate.EnterScope()) { return stopRequested; } } }
    public bool DidTimeOut { get { using (gate.EnterScope()) { return timedOut; } } }

    /// <summary>Asks the process and its children to stop, then forces them
    /// after <see cref="KillGrace"/>.</summary>
    public void TerminateGroup()
    {
        SignalGroup(force: false);
        // The forced stop goes through SignalGroup, so a child collected within the grace gets no
        // forced signal.
        Task.Delay(KillGrace).ContinueWith(_ => SignalGroup(force: true), TaskScheduler.Default);
    }

    /// <summary>
    /// The check and the signal share the lock with Reap, so a collection cannot slip between them.
    /// </summary>
    public void SignalGroup(bool force)
    {
        using var take = gate.EnterScope();
        if (!reaped)
            process.Signal(force);
    }

    /// <summary>Collects the exit code; no signal is sent after this.</summary>
    internal int Reap()
    {
        using var take = gate.EnterScope();
        var exit = process.Collect();
        reaped = true;
        return exit;
    }
}

internal sealed class CommandRunner : ICommandRunner
{
    public static CommandRunner Default { get; } = new(
        OperatingSystem.IsWindows() ? new WindowsSpawner() : new PosixSpawner());

    /// <summary>Exit code reported for an exhausted timeout, together with
    /// <c>timedOut</c> on the outcome.</summary>
    public const int TimeoutExitCode = 124;

    private IProcessSpawner spawner;

    public CommandRunner(IProcessSpawner spawner) => this.spawner = spawner;

    /// <summary>
    /// onStart runs on the caller's thread before the task exists. Only SpawnException is
    /// rewrapped; anything else from Spawn propagates before onStart.
    /// </summary>
    public Task<CommandOutcome> RunAsync(
        CommandSpec spec, Action<RunningCommand> onStart, CancellationToken cancellation = default)
    {
        ISpawnedProcess process;
        var watch = Stopwatch.StartNew();
        try { process = spawner.Spawn(spec); }
        catch (SpawnException error)
        {
            throw new ActionException(ActionErrorCode.Internal,
                "Не удалось запустить команду: " + error.Message + ".");
        }
        RunningCommand running = new(process);
        onStart(running);
        // Returned before the child exits so stopping it is not queued
        // behind the very wait being asked to cut short.
        TaskCompletionSource<CommandOutcome> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // An already-cancelled token calls Stop at once. A late cancel that races Reap is absorbed
        // by the reaped check.
        var registration = cancellation.Register(running.Stop);
        ThreadStart body = () =>
        {
            try { completion.SetResult(Supervise(process, running, spec, watch)); }
            catch (Exception error) { completion.SetException(error); }
            finally
            {
                registration.Dispose();
                process.Dispose();
            }
        };
        // A dedicated thread, since the wait blocks. It is a background thread, so it cannot hold
        // the host open at shutdown.
        new Thread(body) { IsBackground = true, Name = "zenvivia-command-" + running.ProcessId }.Start();
        return completion.Task;
    }

    private static CommandOutcome Supervise(
        ISpawnedProcess process, RunningCommand running, CommandSpec spec, Stopwatch watch)
    {
        PipeReader output = new(process.StandardOutput, spec.OutputLimit);
        PipeReader error = new(process.StandardError, spec.OutputLimit);
        output.Start();
        error.Start();
        // One-shot timer, disposed after the exit, so a timer firing at that boundary can still
        // mark the run timed out.
        using (new Timer(_ => running.Expire(), null, spec.Timeout, Timeout.InfiniteTimeSpan))
        {
            process.WaitForExit();
        }
        // The child has exited; this reaches whatever is left of its group.
        running.SignalGroup(force: false);
        // Descendants may still hold the pipes open after the child exits, so
        // the pipes are given a grace period to close and then given up on
        // rather than waited for.
        var drained = output.Wait(RunningCommand.KillGrace) && error.Wait(TimeSpan.FromMilliseconds(200));
        running.SignalGroup(force: true);
        // Pipes still open after the forced stop get one last short wait.
        if (!drained)
        {
            output.Wait(TimeSpan.FromMilliseconds(500));
            error.Wait(TimeSpan.FromMilliseconds(500));
        }
        // Finish blocks until the reader thread ends. The thread sees the flag between reads, each
        // of which gives up after 100 ms.
        output.Finish();
        error.Finish();
        // Reaped only after the last signal, so no signal can target a reused id.
        var exit = running.Reap();
        var (stdout, stdoutTruncated) = output.Text();
        var (stderr, stderrTruncated) = error.Text();
        var timedOut = running.DidTimeOut;
        return new CommandOutcome(
            timedOut ? TimeoutExitCode : exit,
            stdout,
            stderr,
            timedOut,
            running.WasStopped && !timedOut,
            (int)watch.ElapsedMilliseconds,
            stdoutTruncated || stderrTruncated);
    }
}

/// <summary>Drains one pipe on its own thread so the child never blocks on a
/// full pipe buffer. Only a bounded head and a rolling tail are held —
/// <see cref="OutputClip"/> joins them with a marker — so the whole output is
/// never accumulated.</summary>
internal sealed class PipeReader
{
    private readonly IPipeSource source;
    private readonly int limit;
    private readonly int halfBytes;
    private readonly ManualResetEventSlim done = new(false);
    private readonly Lock gate = new();
    private readonly MemoryStream head = new();
    private byte[] tail = [];
    private int tailLength;
    private bool stopping;
    private bool dropped;

    public PipeReader(IPipeSource source, int limit)
    {
        this.source = source;
        this.limit = limit;
        // Head and tail are halves of the cap measured in codepoints — a
        // UTF-8 character is at most four bytes, so its byte length bounds
        // it above.
        halfBytes = Math.Max(1, limit / 2 + 1) * 4;
    }

    public void Start()
    {
        ThreadStart body = () =>
        {
            try { ReadLoop(); }
            finally
            {
                // Disposed before done is set, so a true Wait means the handle is already
                // released.
                source.Dispose();
                done.Set();
            }
        };
        new Thread(body) { IsBackground = true, Name = "zenvivia-command-output" }.Start();
    }

    /// <summary>Waits for the pipe's writers to all close — normally because
    /// the child exited. Returns false when they do not within the grace
    /// period, which only happens when something else the command launched
    /// is keeping the descriptor open.</summary>
    public bool Wait(TimeSpan timeout) => done.Wait(timeout);

    /// <summary>Stops reading even when the pipe never reaches end of
    /// stream, so a still-running writer cannot block this thread forever.</summary>
    public void Finish()
    {
        using (gate.EnterScope()) stopping = true;
        done.Wait();
    }

    private void ReadLoop()
    {
        var chunk = new byte[64 * 1024];
        while (true)
        {
            int read;
            using (gate.EnterScope())
            {
                if (stopping)
                    return;
            }
            // Waits at most 100 ms; a negative count means nothing arrived in that time.
            try { read = source.Read(chunk, 100); }
            catch (Exception error)
                when (error is IOException or ObjectDisposedException or InvalidOperationException)
            {
                return; // the process is gone and the handle with it
            }
            if (read == 0)
                return;   // complete
            if (read < 0)
                continue; // a poll interval, between stop checks
            Append(chunk.AsSpan(0, read));
        }
    }

    private void Append(ReadOnlySpan<byte> bytes)
    {
        if (head.Length < halfBytes)
        {
            var take = Math.Min(bytes.Length, (int)(halfBytes - head.Length));
            head.Write(bytes[..take]);
            bytes = bytes[take..];
        }
        if (bytes.IsEmpty)
            return;
        if (tail.Length < tailLength + bytes.Length)
            Array.Resize(ref tail, Math.Max(tail.Length * 2, tailLength + bytes.Length));
        bytes.CopyTo(tail.AsSpan(tailLength));
        tailLength += bytes.Length;
        // Compacting only past twice the cap amortises the copy. Cuts fall by byte, possibly
        // mid-character.
        if (tailLength > halfBytes * 2)
        {
            tail = tail.AsSpan(tailLength - halfBytes, halfBytes).ToArray();
            tailLength = halfBytes;
            dropped = true;
        }
    }

    /// <summary>
    /// Call after Finish: the buffers are read without the lock, which holds only once the reader
    /// thread has ended.
    /// </summary>
    public (string Text, bool Truncated) Text()
    {
        var prefix = head.ToArray();
        var suffix = tail.AsSpan(0, tailLength);
        // Nothing was dropped: head and tail decode together so a character split across them
        // stays whole, and Clip decides by codepoint count.
        if (!dropped)
            return OutputClip.Clip(System.Text.Encoding.UTF8.GetString([.. prefix, .. suffix]), limit);
        // Bytes were discarded, so the result is truncated even if the kept text would fit.
        var keep = limit / 2;
        var text = UnicodeText.Prefix(System.Text.Encoding.UTF8.GetString(prefix), keep)
            + OutputClip.Marker
            + UnicodeText.Suffix(System.Text.Encoding.UTF8.GetString(suffix), limit - keep);
        return (text, true);
    }
}

/// <summary>Keeps a bounded prefix and suffix of output that exceeded the
/// cap, joined by a marker so the truncation is explicit rather than
/// silent.</summary>
internal static class OutputClip
{
    /// <summary>
    /// The marker is not counted against the limit, so clipped text runs to limit plus the marker's
    /// length.
    /// </summary>
    public const string Marker = "\n…[вывод обрезан]…\n";

    public static (string Text, bool Truncated) Clip(string text, int limit)
    {
        if (UnicodeText.Count(text) <= limit)
            return (text, false);
        // An odd limit favours the suffix: 7 keeps 3 codepoints before the marker and 4 after.
        var keep = limit / 2;
        return (UnicodeText.Prefix(text, keep) + Marker + UnicodeText.Suffix(text, limit - keep), true);
    }
}
