using static Zenvivia.Core.Screen.Windows.NativeMethods;

namespace Zenvivia.Core.Screen.Windows;

/// <summary>A monitor: its whole area and the part left for windows (without the taskbar).</summary>
internal sealed record Monitor(ScreenRect Area, ScreenRect Work);

/// <summary>The top-level windows and monitors as Win32 reports them.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsWindows
{
    private const int ExtendedFrameBounds = 9;
    private const int Cloaked = 14;
    private const long ToolWindow = 0x0000_0080;

    /// <summary>Visible, titled top-level windows, front to back, as EnumWindows gives them.</summary>
    public static IReadOnlyList<SystemWindow> TopLevel()
    {
        var result = new List<SystemWindow>();
        EnumWindows((window, _) =>
        {
            if (!IsWindowVisible(window)) return true;
            // Cloaked windows (other virtual desktops, suspended apps) are not on screen.
            if (DwmGetWindowAttribute(window, Cloaked, out int cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
            var layer = (GetWindowLongPtr(window, GwlExStyle) & ToolWindow) != 0 ? 8 : 0;
            result.Add(new SystemWindow((uint)window, OwnerPid(window), FrameOf(window), layer, Text(window), !IsIconic(window)));
            return true;
        }, 0);
        return result;
    }

    public static int OwnerPid(nint window)
    {
        GetWindowThreadProcessId(window, out var pid);
        return (int)pid;
    }

    /// <summary>The window's frame without its drop shadow: DWM's bounds, or the window rectangle without DWM.</summary>
    public static ScreenRect FrameOf(nint window)
    {
        if (DwmGetWindowAttribute(window, ExtendedFrameBounds, out Rect bounds, System.Runtime.InteropServices.Marshal.SizeOf<Rect>()) != 0
            && !GetWindowRect(window, out bounds))
            return ScreenRect.Zero;
        return new ScreenRect(bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top);
    }

    public static IReadOnlyList<Monitor> Monitors()
    {
        var result = new List<Monitor>();
        EnumDisplayMonitors(0, 0, (nint monitor, nint dc, ref Rect rect, nint parameter) =>
        {
            var info = new MonitorInfo { Size = System.Runtime.InteropServices.Marshal.SizeOf<MonitorInfo>() };
            if (GetMonitorInfo(monitor, ref info))
                result.Add(new Monitor(Of(info.Monitor), Of(info.Work)));
            return true;
        }, 0);
        return result;
    }

    private static ScreenRect Of(Rect rect) => new(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
}
