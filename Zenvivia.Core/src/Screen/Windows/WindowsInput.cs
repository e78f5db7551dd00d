using System.Runtime.InteropServices;
using static Zenvivia.Core.Screen.Windows.NativeMethods;

namespace Zenvivia.Core.Screen.Windows;

/// <summary>
/// Synthetic mouse and keyboard input through SendInput. Points are global screen points, mapped onto the
/// virtual desktop; a chord's Command is sent as Ctrl, Option as Alt.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsInput : IInputSystem
{
    private const ushort Control = 0x11, Alt = 0x12, Shift = 0x10;
    private const int Notch = 120;

    public async Task PostAsync(IReadOnlyList<SyntheticEvent> events, CancellationToken cancellation = default)
    {
        foreach (var step in events)
        {
            if (step is SyntheticEvent.Wait wait)
            {
                await Task.Delay(wait.Duration, cancellation).ConfigureAwait(false);
                continue;
            }
            var inputs = Inputs(step);
            if (inputs.Length > 0 && SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) != inputs.Length)
                throw Marshal.GetLastWin32Error() == 5 ? SystemFailure.Elevated() : SystemFailure.Failed("ввод не принят");
        }
    }

    private static Input[] Inputs(SyntheticEvent step) => step switch
    {
        SyntheticEvent.MouseMove move => [Mouse(move.To, MouseMove)],
        SyntheticEvent.MouseDrag drag => [Mouse(drag.To, MouseMove)],
        SyntheticEvent.MouseDown down => [Mouse(down.At, MouseMove), Mouse(down.At, down.Button == MouseButton.Left ? MouseLeftDown : MouseRightDown)],
        SyntheticEvent.MouseUp up => [Mouse(up.At, up.Button == MouseButton.Left ? MouseLeftUp : MouseRightUp)],
        SyntheticEvent.Scroll scroll => [
            Mouse(scroll.At, MouseMove),
            .. scroll.Dy != 0 ? [Mouse(scroll.At, MouseWheel, -scroll.Dy * Notch)] : Array.Empty<Input>(),
            .. scroll.Dx != 0 ? [Mouse(scroll.At, MouseHorizontalWheel, scroll.Dx * Notch)] : Array.Empty<Input>()],
        SyntheticEvent.Key key => Chord(key.Chord, key.IsDown),
        SyntheticEvent.Text text => [.. text.Value.SelectMany(unit => new[] { Unicode(unit, false), Unicode(unit, true) })],
        _ => [],
    };

    private static Input Mouse(ScreenPoint point, uint flags, int data = 0)
    {
        int left = GetSystemMetrics(SmXVirtualScreen), top = GetSystemMetrics(SmYVirtualScreen);
        int width = Math.Max(2, GetSystemMetrics(SmCxVirtualScreen)), height = Math.Max(2, GetSystemMetrics(SmCyVirtualScreen));
        return new Input
        {
            Type = InputMouse,
            Data = new InputUnion
            {
                Mouse = new MouseInput
                {
                    X = (int)Math.Round((point.X - left) * 65535 / (width - 1)),
                    Y = (int)Math.Round((point.Y - top) * 65535 / (height - 1)),
                    MouseData = data,
                    Flags = flags | MouseAbsolute | MouseVirtualDesk,
                },
            },
        };
    }

    /// <summary>A chord goes down modifiers first and comes up key first.</summary>
    private static Input[] Chord(KeyChord chord, bool down)
    {
        var keys = new List<ushort>();
        if (chord.HasPrimary) keys.Add(Control);
        if (chord.Modifiers.HasFlag(KeyModifiers.Option)) keys.Add(Alt);
        if (chord.Modifiers.HasFlag(KeyModifiers.Shift)) keys.Add(Shift);
        keys.Add(chord.VirtualKey);
        if (!down) keys.Reverse();
        return [.. keys.Select(key => Key(key, down))];
    }

    private static Input Key(ushort key, bool down) => new()
    {
        Type = InputKeyboard,
        Data = new InputUnion { Keyboard = new KeyInput { VirtualKey = key, Flags = (down ? 0 : KeyUp) | (IsExtended(key) ? KeyExtended : 0) } },
    };

    private static Input Unicode(char unit, bool up) => new()
    {
        Type = InputKeyboard,
        Data = new InputUnion { Keyboard = new KeyInput { ScanCode = unit, Flags = KeyUnicode | (up ? KeyUp : 0) } },
    };

    /// <summary>Arrows, Home/End, Page Up/Down and Delete sit on the extended keypad.</summary>
    private static bool IsExtended(ushort key) => key is >= 0x21 and <= 0x28 or 0x2E;
}
