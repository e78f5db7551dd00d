using System.Runtime.InteropServices;
using static Zenvivia.Core.Screen.Windows.NativeMethods;

namespace Zenvivia.Core.Screen.Windows;

/// <summary>
/// The person's own keyboard and mouse, through low-level hooks (input Windows marks as injected is the
/// assistant's own), and switches of the input desktop (the lock screen, a UAC prompt).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsInputMonitor : IUserInputMonitoring
{
    private const int KeyboardInjected = 0x10, MouseInjected = 0x01;
    private readonly Lock gate = new();
    private MessageThread? loop;
    // The delegates are kept in fields so the collector never frees what Windows still calls.
    private HookProc? keyboard, mouse;
    private WinEventProc? desktop;

    public void Start(Action<InputObservation> observe)
    {
        lock (gate)
        {
            if (loop is not null) return;
            nint keyboardHook = 0, mouseHook = 0, desktopHook = 0;
            keyboard = (code, wParam, lParam) =>
            {
                if (code >= 0)
                    observe(new InputObservation(InputObservationKind.Keyboard, (Marshal.ReadInt32(lParam, 8) & KeyboardInjected) != 0));
                return CallNextHookEx(keyboardHook, code, wParam, lParam);
            };
            mouse = (code, wParam, lParam) =>
            {
                if (code >= 0)
                    observe(new InputObservation((uint)wParam == WmMouseMove ? InputObservationKind.Mouse : InputObservationKind.Scroll,
                        (Marshal.ReadInt32(lParam, 12) & MouseInjected) != 0));
                return CallNextHookEx(mouseHook, code, wParam, lParam);
            };
            desktop = (_, _, _, _, _, _, _) => observe(new InputObservation(InputObservationKind.DesktopSwitch));
            loop = new MessageThread("Screen input monitor", () =>
            {
                var module = GetModuleHandle(null);
                keyboardHook = SetWindowsHookEx(WhKeyboardLowLevel, keyboard, module, 0);
                mouseHook = SetWindowsHookEx(WhMouseLowLevel, mouse, module, 0);
                desktopHook = SetWinEventHook(EventSystemDesktopSwitch, EventSystemDesktopSwitch, 0, desktop, 0, 0, WinEventOutOfContext);
                return keyboardHook != 0 || mouseHook != 0;
            }, _ => { }, () =>
            {
                if (keyboardHook != 0) UnhookWindowsHookEx(keyboardHook);
                if (mouseHook != 0) UnhookWindowsHookEx(mouseHook);
                if (desktopHook != 0) UnhookWinEvent(desktopHook);
            });
        }
    }

    public void Stop()
    {
        lock (gate)
        {
            loop?.Stop();
            loop = null;
        }
    }
}
