using System.Diagnostics;
using Microsoft.Win32;

namespace Zenvivia.Core.Screen.Windows;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

/// <summary>
/// The programs running on the computer, found by their top-level windows, and the installed
/// ones that can be started.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsApplications : IApplicationSystem
{
    // Tool windows and windows that never take focus.
    private const long NotOnTaskbar = 0x0800_0080;

    /// <summary>
    /// Guards installed, installedAt and shortcuts, which one scan replaces together and
    /// LaunchAsync reads together.
    /// </summary>
    private readonly Lock gate = new();
    private IReadOnlyList<InstalledApplication>? installed;
    private DateTime installedAt;
    /// <summary>
    /// Program id to the shortcut that starts it. The whole map is swapped on each scan rather than
    /// changed in place.
    /// </summary>
    private Dictionary<string, string> shortcuts = [];

    public Task<IReadOnlyList<RunningApplication>> RunningApplicationsAsync(
        CancellationToken cancellation = default) =>
        Task.FromResult(Running());

    public IReadOnlyList<RunningApplication> Running()
    {
        var foreground = NativeMethods.GetForegroundWindow();
        // With no active window this stays 0, so no program is marked active.
        var active = foreground == 0 ? 0 : WindowsWindows.OwnerPid(foreground);
        var regular = new HashSet<int>();
        // A list rather than a set so the programs keep the order their windows were first
        // reported in; each pid still appears once.
        var seen = new List<int>();

        // Every process with a window that could be shown, first. A program that is running
        // and has no way for a person to be told so is still running.
        NativeMethods.EnumWindows((window, _) =>
        {
            if (!NativeMethods.IsWindowVisible(window)) return true;
            var pid = WindowsWindows.OwnerPid(window);
            if (!seen.Contains(pid)) seen.Add(pid);
            // Counted as regular only when the window has neither of those styles and has a title.
            // Untitled or tool windows still make the process count as running.
            if ((NativeMethods.GetWindowLongPtr(window, NativeMethods.GwlExStyle) & NotOnTaskbar) == 0 &&
                NativeMethods.Text(window).Length > 0)
                regular.Add(pid);
            return true;
        }, 0);

        var result = new List<RunningApplication>();
        foreach (var pid in seen)
        {
            // The image path can be null for a process that cannot be opened. The name then falls
            // back to the id, and last to "процесс 1234" for pid 1234.
            var path = ProcessInfo.ImagePath((uint)pid);
            var bundle = ApplicationFolders.BundleId(path);
            result.Add(new RunningApplication(
                pid, bundle,
                DisplayName(path) ?? bundle ?? $"процесс {pid}",
                pid == active, regular.Contains(pid)));
        }
        return result;
    }

    /// <summary>
    /// The name the program gave itself, which is what its title is and what the person
    /// already knows it as, rather than the technical name of the file it runs from.
    /// </summary>
    internal static string? DisplayName(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            // The version resource's description is preferred. A file without one, or one that
            // cannot be read, gives the file name instead, so "C:\Tools\fooview.exe" becomes
            // "fooview".
            var description = FileVersionInfo.GetVersionInfo(path).FileDescription;
            if (!string.IsNullOrWhiteSpace(description)) return description.Trim();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        return Path.GetFileNameWithoutExtension(path);
    }

    public Task<string?> InstalledNameAsync(string bundleId, CancellationToken cancellation = default) =>
        Task.FromResult(InstalledName(bundleId));

    /// <summary>
    /// The name a running program goes by, taken from the shortcut that started it rather
    /// than from the file it runs from. Null when nothing on the computer is known by that name.
    /// </summary>
    public string? InstalledName(string bundleId)
    {
        // Ids are compared with plain equality, so the request is lowered first. A stored id with
        // capitals would never match.
        var wanted = bundleId.ToLowerInvariant();
        if (Installed().FirstOrDefault(application => application.BundleId == wanted) is { } known)
            return known.Name;

        // The same fallback LaunchAsync uses, for the same reason. Shortcuts are not the only
        // way a person starts a program and not every shortcut points at a program, so the
        // only records of some programs are the path that was registered for them and the
        // version data in the file. Without it those programs could be run but never found.
        var path = AppPath(wanted);
        return path == null ? null : DisplayName(path);
    }

    public Task<IReadOnlyList<InstalledApplication>> InstalledApplicationsAsync(
        CancellationToken cancellation = default) =>
        Task.FromResult(Installed());

    /// <summary>
    /// Everything a person might ask to be started. Collected from the places a program puts
    /// a shortcut when it installs itself, because those shortcuts are the only record there
    /// is of programs that are not built with the platform's tooling.
    /// </summary>
    public IReadOnlyList<InstalledApplication> Installed()
    {
        using var hold = gate.EnterScope();
        // The scan is reused for one minute. A program installed within that minute is not found
        // until it runs out.
        if (installed != null && DateTime.UtcNow - installedAt < TimeSpan.FromMinutes(1)) return installed;
        var targets = new Dictionary<string, string>(StringComparer.Ordinal);
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
        };
        // TryAdd keeps the first shortcut found for each program. Later shortcuts to the same file
        // are ignored.
        installed = ApplicationFolders.Applications(roots.Where(root => root.Length > 0), shortcut =>
        {
            var target = ShortcutTarget(shortcut);
            var bundle = ApplicationFolders.BundleId(target);
            if (bundle != null) targets.TryAdd(bundle, shortcut);
            return target;
        }, 3, 2000);
        // Set under the same lock as installed, so a launch never sees shortcuts from a different
        // scan than the list.
        shortcuts = targets;
        installedAt = DateTime.UtcNow;
        return installed;
    }

    /// <summary>
    /// What a shortcut really points at. The name of a shortcut is whatever its maker chose,
    /// and graphical installers name plain ones with a trade mark that a person never speaks,
    /// so the file it runs from is the only stable identity a program has.
    /// </summary>
    private static string? ShortcutTarget(string shortcut)
    {
        object? link = null;
        try
        {
            // The shell link object is released in finally on every path, including the early null
            // return.
            link = Activator.CreateInstance(Type.GetTypeFromCLSID(Uia.ShellLinkClass, true)!);
            if (link is not IPersistFile { } file || link is not IShellLinkW { } shell) return null;
            file.Load(shortcut, 0);
            var target = new StringBuilder(1024);
            // A target longer than the buffer cannot be read in full. An empty result is treated
            // as no target.
            shell.GetPath(target, target.Capacity, 0, 0);
            return target.Length == 0 ? null : target.ToString();
        }
        catch (Exception e) when (e is COMException or InvalidCastException or IOException or UnauthorizedAccessException) { return null; }
        finally { if (link != null) Marshal.ReleaseComObject(link); }
    }

    /// <summary>
    /// Where a program registered itself to be run by its name, which is where installers
    /// put one rather than a shortcut when the person did not ask for one.
    /// </summary>
    private static string? AppPath(string bundleId)
    {
        // The current user is tried before the machine, so a per-user registration wins.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var key = hive.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + bundleId);
                // The registered value may be wrapped in quotes. They are trimmed before the file
                // check and before it is returned.
                if (key?.GetValue(null) is string { } path && File.Exists(path.Trim('"')))
                    return path.Trim('"');
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }
        return null;
    }

    public Task<bool> ActivateAsync(int pid, CancellationToken cancellation = default)
    {
        var window = WindowsWindows.TopLevel().FirstOrDefault(item => item.Pid == pid && ScreenExecutor.IsRegular(item));
        // Falls back to any visible titled window, which may not count as regular, when no regular
        // one exists.
        var handle = window != null ? NativeMethods.WindowHandle(window.Id) : MinimizedWindow(pid);
        return Task.FromResult(handle != 0 && BringForward(handle));
    }

    /// <summary>
    /// The top window of a process whose window is not on screen, minimized or moved off it
    /// entirely. A person asking for a program that is running but not in view is asking for
    /// it, and a window that can only be shown has to be found as well as a way to get to it.
    /// </summary>
    private static nint MinimizedWindow(int pid)
    {
        var found = nint.Zero;
        NativeMethods.EnumWindows((window, _) =>
        {
            if (!NativeMethods.IsWindowVisible(window)) return true;
            if (WindowsWindows.OwnerPid(window) != pid) return true;
            if (NativeMethods.Text(window).Length == 0) return true;
            found = window;
            return false;
        }, 0);
        return found;
    }

    /// <summary>
    /// Makes a window the one in front and shows it if it is minimized. A program is not
    /// allowed to decide this for itself, so on its own a spoken command that names a program
    /// would be ignored whenever another window happened to be active.
    /// </summary>
    internal static bool BringForward(nint window)
    {
        NativeMethods.GetWindowThreadProcessId(window, out var pid);
        // A process beyond reach is reported as needing elevation, not as a plain false.
        if (ProcessInfo.IsOutOfReach(pid)) throw SystemFailure.Elevated();
        // Restored first so the window that comes forward is actually shown.
        if (NativeMethods.IsIconic(window)) NativeMethods.ShowWindow(window, NativeMethods.ShowRestore);

        var current = NativeMethods.GetForegroundWindow();
        if (current == window) return true;

        // Windows only hands focus over to the thread that is already active, so that program
        // cannot steal the keyboard while someone is in the middle of typing into it. Attaching
        // to that thread for the moment it takes lets the focus be passed on.
        var ours = NativeMethods.GetCurrentThreadId();
        var theirs = current == 0 ? 0u : NativeMethods.GetWindowThreadProcessId(current, out _);
        // Only attached when another thread owns the foreground. Attaching a thread to itself is
        // never tried.
        var attached = theirs != 0 && theirs != ours && NativeMethods.AttachThreadInput(ours, theirs, true);
        try
        {
            NativeMethods.BringWindowToTop(window);
            NativeMethods.SetForegroundWindow(window);
        }
        finally
        {
            // Detached in finally so the two input queues are never left joined when a call
            // throws.
            if (attached) NativeMethods.AttachThreadInput(ours, theirs, false);
        }
        // Success is judged by the real foreground, since SetForegroundWindow may be refused
        // without an exception.
        return NativeMethods.GetForegroundWindow() == window;
    }

    public Task LaunchAsync(string bundleId, CancellationToken cancellation = default)
    {
        var key = bundleId.ToLowerInvariant();
        // Looked up first so the shortcut for a well known program is still what runs it
        // rather than the file it points at.
        Installed();
        string? path;
        // Read under the lock because a scan on another thread may swap the map.
        using (gate.EnterScope()) path = shortcuts.GetValueOrDefault(key);
        path ??= AppPath(key);
        if (path == null) throw SystemFailure.Failed("программа не найдена на этом компьютере");
        // Shell execute is what lets a .lnk path run. A shortcut is not itself a program file.
        Start(new ProcessStartInfo(path) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    public Task OpenAsync(Uri url, string bundleId, CancellationToken cancellation = default)
    {
        Start(new ProcessStartInfo(ExecutablePath(bundleId) ?? throw SystemFailure.Failed("программа не найдена на этом компьютере"))
        {
            // A browser hands a link to a window that may already be open rather than
            // starting it, so the page has to be given as an argument at start rather than
            // asked of the window afterwards.
            UseShellExecute = false,
            ArgumentList = { url.AbsoluteUri },
        });
        return Task.CompletedTask;
    }

    internal string? ExecutablePath(string bundleId)
    {
        var key = bundleId.ToLowerInvariant();
        // A running copy's own file is preferred, so the program the person already uses is the
        // one started. App Paths is used only when none is running.
        foreach (var application in Running())
        {
            if (application.BundleId == key)
            {
                var path = ProcessInfo.ImagePath((uint)application.Pid);
                if (path != null) return path;
            }
        }
        return AppPath(key);
    }

    /// <summary>
    /// Starts a program, giving a person something to say when Windows will not run it or
    /// when the program itself is what refuses, instead of an error they cannot act on.
    /// </summary>
    internal static void Start(ProcessStartInfo start)
    {
        try
        {
            // The handle is disposed at once; the program keeps running. With shell execute no
            // process may be returned at all, and disposing null is harmless.
            using var process = Process.Start(start);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            throw SystemFailure.Failed("программу запустить не удалось");
        }
    }

    public Task<PathKind> KindOfPathAsync(string path, CancellationToken cancellation = default) => Task.FromResult(PathKinds.Of(path));
}
