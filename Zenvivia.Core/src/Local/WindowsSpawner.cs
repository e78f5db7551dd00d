using System.Diagnostics;
using System.Runtime.Versioning;

namespace Zenvivia.Core.Local;

/// <summary>
/// Starts commands on Windows through <see cref="Process"/>, with both streams piped. The whole
/// process tree is stopped on a signal. A low-integrity start is refused: it needs a restricted
/// token this spawner does not make.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsSpawner : IProcessSpawner
{
    public ISpawnedProcess Spawn(CommandSpec spec)
    {
        if (spec.LowIntegrity)
            throw new SpawnException("запуск с низким уровнем целостности на этой сборке недоступен");
        var start = new ProcessStartInfo(spec.Executable)
        {
            WorkingDirectory = spec.WorkingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        if (spec.RawArguments is { } raw) start.Arguments = raw;
        else foreach (var argument in spec.Arguments) start.ArgumentList.Add(argument);
        start.Environment.Clear();
        foreach (var (name, value) in spec.Environment) start.Environment[name] = value;
        try
        {
            var process = Process.Start(start) ?? throw new SpawnException("процесс не запустился");
            process.StandardInput.Close();
            return new WindowsProcess(process);
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            throw new SpawnException(error.Message);
        }
    }

    private sealed class WindowsProcess(Process process) : ISpawnedProcess
    {
        public int ProcessId => process.Id;
        public IPipeSource StandardOutput { get; } = new StreamPipe(process.StandardOutput.BaseStream);
        public IPipeSource StandardError { get; } = new StreamPipe(process.StandardError.BaseStream);

        public void WaitForExit() => process.WaitForExit();

        public void Signal(bool force)
        {
            try { process.Kill(entireProcessTree: true); }
            catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }

        public int Collect()
        {
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose() => process.Dispose();
    }

    /// <summary>One pipe read in the background, so a read can wait with a timeout.</summary>
    private sealed class StreamPipe(Stream stream) : IPipeSource
    {
        private Task<int>? pending;
        private byte[]? pendingBuffer;

        public int Read(byte[] buffer, int timeoutMilliseconds)
        {
            if (pending is null)
            {
                pendingBuffer = new byte[buffer.Length];
                pending = stream.ReadAsync(pendingBuffer, 0, pendingBuffer.Length);
            }
            try
            {
                if (!pending.Wait(timeoutMilliseconds)) return -1;
            }
            catch (AggregateException)
            {
                pending = null;
                return 0;
            }
            var count = pending.Result;
            Array.Copy(pendingBuffer!, buffer, count);
            pending = null;
            return count;
        }

        public void Dispose() => stream.Dispose();
    }
}
