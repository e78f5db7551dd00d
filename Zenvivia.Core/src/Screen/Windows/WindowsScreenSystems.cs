namespace Zenvivia.Core.Screen.Windows;

/// <summary>The Windows side of screen control, put together for the app: the systems, the catalogue lookups, monitors and overlay windows.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class WindowsScreenSystems
{
    private const long ToolWindow = 0x0000_0080, NoActivate = 0x0800_0000, Topmost = 0x0000_0008,
        Transparent = 0x0000_0020, Layered = 0x0008_0000;

    public static ScreenSystems Create()
    {
        var applications = new WindowsApplications();
        var accessibility = new WindowsAccessibility();
        return new ScreenSystems(applications, new WindowsWindowSystem(), accessibility, new WindowsCapture(),
            new NoTextRecognition(), new WindowsInput(), new WindowsCommands(applications, accessibility),
            new WindowsPermissions(), new WindowsClipboard(), ScreenshotOutbox.Shared);
    }

    public static string? DisplayName(string path) => WindowsApplications.DisplayName(path);

    public static IReadOnlyList<RunningApplication> RunningApplications(ScreenSystems systems) =>
        ((WindowsApplications)systems.Applications).Running();

    public static string? InstalledName(ScreenSystems systems, string bundleId) =>
        ((WindowsApplications)systems.Applications).InstalledName(bundleId);

    /// <summary>Each monitor's whole area and its work area (without the taskbar).</summary>
    public static IReadOnlyList<(ScreenRect Bounds, ScreenRect Work)> Monitors() =>
        [.. WindowsWindows.Monitors().Select(monitor => (monitor.Area, monitor.Work))];

    public static IUserInputMonitoring CreateInputMonitor() => new WindowsInputMonitor();

    public static IStopKeyRegistering CreateStopKey() => new WindowsStopKey();

    public static uint WindowId(nint handle) => (uint)handle;

    /// <summary>Makes a window an overlay: no taskbar entry, never activated, topmost; click-through when asked.</summary>
    public static void MakeOverlay(nint handle, bool clickThrough)
    {
        var style = (long)NativeMethods.GetWindowLongPtr(handle, NativeMethods.GwlExStyle)
            | ToolWindow | NoActivate | Topmost | (clickThrough ? Transparent | Layered : 0);
        NativeMethods.SetWindowLongPtr(handle, NativeMethods.GwlExStyle, (nint)style);
    }
}
