/*
 * Starts a command as a child process through libc's posix_spawn and exposes its output, its error
 * stream and its exit status. Spawn creates two pipes and gives the child their write ends as
 * descriptors 1 and 2, with stdin read from /dev/null. It hands the read ends to a PosixProcess,
 * which wraps each one in a PosixPipe. The child leads a new process group, so Signal reaches it
 * and its descendants together. WaitForExit observes the exit without reaping it and records a
 * status; Collect then reaps the child and falls back to that recorded status when waitpid cannot.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace Zenvivia.Core.Local;

internal sealed class PosixSpawner : IProcessSpawner
{
    /// <summary>
    /// These are flag values for posix_spawnattr_setflags and pipe2; CloseOnExecByDefault is added
    /// only on macOS, and LinuxCloseOnExec is used only by pipe2.
    /// </summary>
    private const int SetProcessGroup = 0x2, SetSignalDefaults = 0x4, SetSignalMask = 0x8, CloseOnExecByDefault = 0x4000,
        LinuxCloseOnExec = 0x80000;

    public ISpawnedProcess Spawn(CommandSpec spec)
    {
        if (!TryPipe(out var output)) throw new SpawnException(Native.LastErrorText());
        if (!TryPipe(out var error))
        {
            // The error text is read before closing the first pipe, because close can overwrite
            // the last error.
            var message = Native.LastErrorText();
            Native.close(output[0]);
            Native.close(output[1]);
            throw new SpawnException(message);
        }

        // These are opaque buffers for the file actions, the spawn attributes and the two signal
        // sets, zeroed before init; the outer finally frees all four on every path.
        var actions = Marshal.AllocHGlobal(1024);
        var attributes = Marshal.AllocHGlobal(1024);
        var defaults = Marshal.AllocHGlobal(256);
        var mask = Marshal.AllocHGlobal(256);
        // This list collects every string allocated for argv and envp so that the outer finally
        // frees them; the strings are needed only during the posix_spawn call itself.
        var owned = new List<nint>();
        try
        {
            Zero(actions, 1024);
            Zero(attributes, 1024);
            Zero(defaults, 256);
            Zero(mask, 256);
            Native.posix_spawn_file_actions_init(actions);
            Native.posix_spawnattr_init(attributes);
            try
            {
                // POSIX_SPAWN_SETPGROUP(0x2) | SETSIGDEF(0x4) | SETSIGMASK(0x8), plus CLOEXEC_DEFAULT(0x4000) on macOS:
                // the child gets a fresh process group, default signal dispositions and an empty mask; on macOS
                // every descriptor not named by the file actions closes across exec.
                const int macFlags = SetProcessGroup | SetSignalDefaults | SetSignalMask;
                // File actions run in this order in the child: stdin opens /dev/null read-only
                // (flags 0), the pipe write ends become stdout and stderr, the read ends are
                // closed so the child cannot keep its own pipes open, and then the working
                // directory changes.
                Native.posix_spawn_file_actions_addopen(actions, 0, "/dev/null", 0, 0);
                Native.posix_spawn_file_actions_adddup2(actions, output[1], 1);
                Native.posix_spawn_file_actions_adddup2(actions, error[1], 2);
                Native.posix_spawn_file_actions_addclose(actions, output[0]);
                Native.posix_spawn_file_actions_addclose(actions, error[0]);
                Native.posix_spawn_file_actions_addchdir_np(actions, spec.WorkingDirectory);
                Native.posix_spawnattr_setflags(attributes, (short)(macFlags | (OperatingSystem.IsMacOS() ? CloseOnExecByDefault : 0)));
                // Group 0 makes the child's process group id equal to its pid, which is what lets
                // PosixProcess.Signal target -pid.
                Native.posix_spawnattr_setpgroup(attributes, 0);
                _ = Native.sigfillset(defaults);
                Native.posix_spawnattr_setsigdefault(attributes, defaults);
                _ = Native.sigemptyset(mask);
                Native.posix_spawnattr_setsigmask(attributes, mask);
                // argv repeats the executable as element zero and ends with a null pointer; envp
                // holds only the spec's Key=Value pairs, so the child inherits nothing from this
                // process's environment that is not listed.
                var argv = Pointers([spec.Executable, .. spec.Arguments], owned);
                var envp = Pointers(spec.Environment.Select(pair => $"{pair.Key}={pair.Value}"), owned);
                // posix_spawn does no PATH search, so Executable must be a path. It returns the
                // error number directly rather than setting errno, which is why ErrorText(status)
                // is used below.
                var status = Native.posix_spawn(out var processId, spec.Executable, actions, attributes, argv, envp);
                if (status != 0)
                {
                    Native.close(output[0]);
                    Native.close(error[0]);
                    throw new SpawnException(Native.ErrorText(status));
                }

                // From here the two PosixPipe objects own the read ends, and their Dispose closes
                // them.
                return new PosixProcess(processId, output[0], error[0]);
            }
            finally
            {
                _ = Native.posix_spawn_file_actions_destroy(actions);
                _ = Native.posix_spawnattr_destroy(attributes);
            }
        }
        catch (Exception source) when (source is EntryPointNotFoundException or DllNotFoundException)
        {
            // A missing library or entry point, such as posix_spawn_file_actions_addchdir_np,
            // shows up only on first call. It is turned into a SpawnException after the read ends
            // are closed; a SpawnException from a failed spawn passes through untouched.
            Native.close(output[0]);
            Native.close(error[0]);
            throw new SpawnException($"система не умеет запускать команды этим способом: {source.Message}");
        }
        finally
        {
            // The parent closes its write ends on every path, so a reader sees end of file once
            // the child and its descendants close theirs.
            Native.close(output[1]);
            Native.close(error[1]);
            foreach (var pointer in owned) Marshal.FreeCoTaskMem(pointer);
            Marshal.FreeHGlobal(actions);
            Marshal.FreeHGlobal(attributes);
            Marshal.FreeHGlobal(defaults);
            Marshal.FreeHGlobal(mask);
        }
    }

    /// <summary>
    /// On Linux, pipe2 sets close-on-exec on both ends; the child still gets working descriptors 1
    /// and 2 because dup2 copies clear that flag. macOS uses plain pipe and relies on
    /// CloseOnExecByDefault instead.
    /// </summary>
    private static bool TryPipe(out int[] descriptors)
    {
        descriptors = new int[2];
        if (OperatingSystem.IsMacOS()) return Native.pipe(descriptors) == 0;
        return Native.pipe2(descriptors, LinuxCloseOnExec) == 0;
    }

    private static void Zero(nint memory, int length)
    {
        // Writes 8-byte words, so length must be a multiple of 8; every caller passes 256 or 1024.
        for (var offset = 0; offset < length; offset += 8) Marshal.WriteInt64(memory, offset, 0);
    }

    /// <summary>
    /// Each string becomes a UTF-8 copy in CoTaskMem and is recorded in owned for freeing, and a
    /// null terminator is appended. An empty sequence yields a one-element array holding only null.
    /// </summary>
    private static nint[] Pointers(IEnumerable<string> values, List<nint> owned)
    {
        var pointers = new List<nint>();
        foreach (var value in values)
        {
            var pointer = Marshal.StringToCoTaskMemUTF8(value);
            owned.Add(pointer);
            pointers.Add(pointer);
        }

        pointers.Add(nint.Zero);
        return pointers.ToArray();
    }

    private sealed class PosixProcess(int processId, int stdout, int stderr) : ISpawnedProcess
    {
        private const int ByProcessId = 1;
        private const int Exited = 4;
        private const int Interrupted = 4;
        private const int Terminate = 15, Kill = 9;
        /// <summary>
        /// This is the exit status Collect reports when waitpid cannot reap the child; it stays 1
        /// until WaitForExit records one.
        /// </summary>
        private int observed = 1;

        public int ProcessId => processId;
        public IPipeSource StandardOutput { get; } = new PosixPipe(stdout);
        public IPipeSource StandardError { get; } = new PosixPipe(stderr);

        public void WaitForExit()
        {
            // WEXITED together with WNOWAIT: the exit is observed without reaping, so Collect can still reap it.
            var blocking = OperatingSystem.IsMacOS() ? 0x0020 : 0x01000000;
            var info = Marshal.AllocHGlobal(256);
            try
            {
                Zero(info, 256);
                // The call is retried only on EINTR; any other waitid failure returns with
                // observed unchanged.
                while (Native.waitid(ByProcessId, (uint)processId, info, Exited | blocking) < 0)
                    if (Marshal.GetLastPInvokeError() != Interrupted) return;
                // These read si_code and si_status at their platform offsets. Code 1 (CLD_EXITED)
                // keeps the exit code; anything else is a signal reported shell-style, so SIGKILL
                // 9 becomes 137.
                var code = Marshal.ReadInt32(info, 8);
                var status = Marshal.ReadInt32(info, OperatingSystem.IsMacOS() ? 20 : 24);
                observed = code == 1 ? status & 0xff : 128 + status;
            }
            finally
            {
                Marshal.FreeHGlobal(info);
            }
        }

        /// <summary>
        /// A negative pid signals the whole process group the child leads; force chooses SIGKILL
        /// over SIGTERM.
        /// </summary>
        public void Signal(bool force) => Native.kill(-processId, force ? Kill : Terminate);

        public int Collect()
        {
            int result;
            do
            {
                // This blocks until the child exits and then decodes the wait status: 0x0300 gives
                // exit code 3, and 0x000f (killed by SIGTERM) gives 143.
                result = Native.waitpid(processId, out var status, 0);
                if (result == processId)
                {
                    var signal = status & 0x7f;
                    return signal == 0 ? (status >> 8) & 0xff : 128 + signal;
                }
            } while (result < 0 && Marshal.GetLastPInvokeError() == Interrupted);
            // Reached after a non-EINTR failure, such as the child already being reaped, or when
            // waitpid returns some other pid.
            return observed;
        }

        public void Dispose()
        {
        }
    }

    private sealed class PosixPipe(int descriptor) : IPipeSource
    {
        private const short PollIn = 1;
        private const int Interrupted = 4, Again = 35, AgainLinux = 11;
        private int closed;

        /// <summary>
        /// Returns a positive byte count, 0 for end of file or a hard error, and -1 when nothing
        /// was read but the caller may retry: a poll timeout, EINTR, or EAGAIN (35 on macOS, 11 on
        /// Linux).
        /// </summary>
        public int Read(byte[] buffer, int timeoutMilliseconds)
        {
            var poll = new PollDescriptor { Descriptor = descriptor, Events = PollIn };
            var ready = Native.poll(ref poll, 1, timeoutMilliseconds);
            if (ready < 0) return Marshal.GetLastPInvokeError() is Interrupted ? -1 : 0;
            if (ready == 0) return -1;
            var count = (int)Native.read(descriptor, buffer, (nuint)buffer.Length);
            if (count >= 0) return count;
            var error = Marshal.GetLastPInvokeError();
            return error is Interrupted or AgainLinux or Again ? -1 : 0;
        }

        public void Dispose()
        {
            // Interlocked.Exchange lets only the first Dispose close the descriptor, so repeated
            // or concurrent calls close it at most once.
            if (Interlocked.Exchange(ref closed, 1) == 0) Native.close(descriptor);
        }
    }

    private static class Native
    {
        /// <summary>
        /// Imports marked SetLastError report errno through Marshal.GetLastPInvokeError; the
        /// posix_spawn family returns its error code instead.
        /// </summary>
        private const string Library = "libc";

        [DllImport(Library, SetLastError = true)]
        public static extern int pipe(int[] descriptors);

        [DllImport(Library, SetLastError = true)]
        public static extern int pipe2(int[] descriptors, int flags);

        [DllImport(Library, SetLastError = true)]
        public static extern int close(int descriptor);

        [DllImport(Library, SetLastError = true)]
        public static extern nint read(int descriptor, byte[] buffer, nuint count);

        [DllImport(Library, SetLastError = true)]
        public static extern int poll(ref PollDescriptor descriptors, nuint count, int timeout);

        [DllImport(Library, SetLastError = true)]
        public static extern int kill(int processId, int signal);

        [DllImport(Library, SetLastError = true)]
        public static extern int waitpid(int processId, out int status, int options);

        [DllImport(Library, SetLastError = true)]
        public static extern int waitid(int kind, uint id, nint info, int options);

        [DllImport(Library)]
        public static extern int sigfillset(nint set);

        [DllImport(Library)]
        public static extern int sigemptyset(nint set);

        [DllImport(Library)]
        public static extern int posix_spawn_file_actions_init(nint actions);

        [DllImport(Library)]
        public static extern int posix_spawn_file_actions_destroy(nint actions);

        [DllImport(Library)]
        public static extern int posix_spawn_file_actions_addopen(nint actions, int descriptor,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mode);

        [DllImport(Library)]
        public static extern int posix_spawn_file_actions_adddup2(nint actions, int descriptor, int target);

        [DllImport(Library)]
        public static extern int posix_spawn_file_actions_addclose(nint actions, int descriptor);

        [DllImport(Library)]
        public static extern int posix_spawn_file_actions_addchdir_np(nint actions,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string path);

        [DllImport(Library)]
        public static extern int posix_spawnattr_init(nint attributes);

        [DllImport(Library)]
        public static extern int posix_spawnattr_destroy(nint attributes);

        [DllImport(Library)]
        public static extern int posix_spawnattr_setflags(nint attributes, short flags);

        [DllImport(Library)]
        public static extern int posix_spawnattr_setpgroup(nint attributes, int group);

        [DllImport(Library)]
        public static extern int posix_spawnattr_setsigdefault(nint attributes, nint signals);

        [DllImport(Library)]
        public static extern int posix_spawnattr_setsigmask(nint attributes, nint signals);

        [DllImport(Library)]
        public static extern int posix_spawn(out int processId, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, nint actions,
            nint attributes, nint[] arguments, nint[] environment);

        [DllImport(Library)]
        private static extern nint strerror(int code);

        /// <summary>
        /// Falls back to a generic text containing the number when strerror yields null.
        /// </summary>
        public static string ErrorText(int code) => Marshal.PtrToStringUTF8(strerror(code)) ?? $"ошибка {code}";
        public static string LastErrorText() => ErrorText(Marshal.GetLastPInvokeError());
    }

    /// <summary>
    /// Mirrors struct pollfd: the descriptor, the requested events and the returned events, in that
    /// order and with those sizes.
    /// </summary>
    private struct PollDescriptor
    {
        public int Descriptor;
        public short Events;
        public short Returned;
    }
}
