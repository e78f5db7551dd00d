using static Zenvivia.Core.Screen.Windows.NativeMethods;

namespace Zenvivia.Core.Screen.Windows;

/// <summary>The global stop shortcut, Ctrl+Alt+Shift+. (the period key), as a system hot key.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsStopKey : IStopKeyRegistering
{
    private const int Id = 0x5A17;
    private const uint Period = 0xBE;
    private readonly Lock gate = new();
    private MessageThread? loop;

    public bool Register(Action stop)
    {
        lock (gate)
        {
            if (loop is not null) return loop.IsRunning;
            loop = new MessageThread("Screen stop key",
                () => RegisterHotKey(0, Id, ModControl | ModAlt | ModShift | ModNoRepeat, Period),
                message => { if (message.Id == WmHotKey && (int)message.WParam == Id) stop(); },
                () => UnregisterHotKey(0, Id));
            return loop.IsRunning;
        }
    }

    public void Unregister()
    {
        lock (gate)
        {
            loop?.Stop();
            loop = null;
        }
    }
}
