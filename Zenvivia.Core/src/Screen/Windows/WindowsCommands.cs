using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace Zenvivia.Core.Screen.Windows;
using System.Runtime.InteropServices;

/// <summary>
/// Asks a program itself for what is open in it. Windows has Explorer's own description
/// of the window built in and nothing comparable for anything else, so the browser's
/// address is read off its window's controls instead of being asked of it.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsCommands(WindowsApplications applications, WindowsAccessibility accessibility) : IAppCommandSystem
{
    public Task<string> RunAsync(AppScript script, IReadOnlyList<string> arguments, CancellationToken cancellation = default) =>
        script.Source switch
        {
            "explorer.front_folder" => Task.Run(() => FrontExplorer(false), cancellation),
            "explorer.selection" => Task.Run(() => FrontExplorer(true), cancellation),
            "explorer.open_folder" => Task.Run(() => OpenInExplorer(Single(arguments), false), cancellation),
            "explorer.reveal" => Task.Run(() => OpenInExplorer(Single(arguments), true), cancellation),
            "browser.new_window" => Task.Run(() => NewBrowserWindow(script.BundleId, Single(arguments)), cancellation),
            "browser.current_page" => CurrentPageAsync(script.BundleId, cancellation),
            _ => throw SystemFailure.NotSupported(),
        };

    private static string Single(IReadOnlyList<string> arguments)
    {
        // Every command that takes an argument takes exactly one.
        if (arguments.Count != 1) throw SystemFailure.Failed("неверные аргументы команды");
        return arguments[0];
    }

    /// <summary>
    /// The folder of the front Explorer window, or the full names of what is selected in
    /// it, taken from the shell's own report of the window.
    /// </summary>
    private static string FrontExplorer(bool selection)
    {
        nint front = 0;
        // The first visible Explorer window the enumeration reports is the one read. With none,
        // the answer is an empty string.
        NativeMethods.EnumWindows((window, _) =>
        {
            if (!NativeMethods.IsWindowVisible(window)) return true;
            if (NativeMethods.ClassName(window) != "CabinetWClass") return true;
            front = window;
            return false;
        }, 0);
        if (front == 0) return "";
        object? shell = null;
        try
        {
            // The shell object is bound late, and every member below is reached by name through
            // reflection.
            var type = Type.GetTypeFromProgID("Shell.Application");
            if (type is null) throw SystemFailure.NotSupported();
            shell = Activator.CreateInstance(type)!;
            var windows = Call(shell, "Windows");
            var count = Convert.ToInt32(Get(windows, "Count"), CultureInfo.InvariantCulture);
            for (var index = 0; index < count; index++)
            {
                var window = Call(windows, "Item", index);
                // Only the shell window whose handle matches the chosen one is read. Without a
                // match the answer is empty.
                if (window is null || Convert.ToInt64(Get(window, "HWND"), CultureInfo.InvariantCulture) != front) continue;
                var document = Get(window, "Document");
                if (!selection)
                    return Get(Get(Get(document, "Folder"), "Self"), "Path") as string ?? "";
                var selected = Call(document, "SelectedItems");
                var selectedCount = Convert.ToInt32(Get(selected, "Count"), CultureInfo.InvariantCulture);
                var names = new List<string>();
                for (var chosen = 0; chosen < selectedCount; chosen++)
                {
                    if (Get(Call(selected, "Item", chosen), "Path") is string path) names.Add(path);
                }
                // One full path per line; nothing selected gives an empty string.
                return string.Join("\n", names);
            }
            return "";
        }
        catch (Exception e) when (e is COMException or TargetInvocationException or MissingMethodException or InvalidCastException)
        {
            throw SystemFailure.Failed("Проводник не ответил");
        }
        finally { if (shell is not null && Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell); }
    }

    private static object? Call(object? target, string name, params object[] arguments) =>
        target?.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, arguments);

    private static object? Get(object? target, string name) =>
        target?.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null);

    private static string OpenInExplorer(string path, bool reveal)
    {
        // The reveal path is wrapped in quotes by hand, so a quote inside it would end the
        // argument early.
        if (path.Contains('"')) throw SystemFailure.Failed("недопустимый путь");
        var start = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
        // "/select," and the quoted path are written as one piece of the command line, as Explorer
        // reads it.
        if (reveal) start.Arguments = "/select,\"" + path + "\"";
        else start.ArgumentList.Add(path);
        WindowsApplications.Start(start);
        return "";
    }

    private string NewBrowserWindow(string bundleId, string url)
    {
        WindowsApplications.Start(new ProcessStartInfo(applications.ExecutablePath(bundleId) ?? throw SystemFailure.Failed("браузер не найден"))
        {
            // A browser already running takes a window as a message to one it has rather than
            // starting a second, so --new-window has to be passed along with the address.
            UseShellExecute = false,
            ArgumentList = { "--new-window", url },
        });
        return "";
    }

    /// <summary>
    /// The address of the browser, found among its window's controls the same way a person's
    /// screen reader would, followed by the window's title.
    /// </summary>
    private async Task<string> CurrentPageAsync(string bundleId, CancellationToken cancellation)
    {
        var key = bundleId.ToLowerInvariant();
        // Every running copy of the browser counts. The first regular top-level window among them
        // is the one read.
        var pids = applications.Running().Where(application => application.BundleId == key).Select(application => application.Pid).ToHashSet();
        var window = WindowsWindows.TopLevel().FirstOrDefault(item => pids.Contains(item.Pid) && ScreenExecutor.IsRegular(item));
        if (window is null) return "";
        var tokens = await accessibility.WindowsAsync(window.Pid, cancellation).ConfigureAwait(false);
        var reader = new AccessibilityReader(accessibility, null);
        foreach (var token in tokens)
        {
            // Only the element that covers the same area as the window on screen is read.
            if ((await accessibility.AttributesAsync(token, cancellation).ConfigureAwait(false)).Frame is { } area && area == window.Frame)
            {
                var page = await reader.PageUrlAsync(token, cancellation).ConfigureAwait(false);
                // Address, then the title on the next line. Without an address the answer is
                // empty, even though the title is known.
                return page == null ? "" : page + "\n" + window.Title;
            }
        }
        return "";
    }
}
