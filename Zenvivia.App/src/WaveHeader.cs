/*
 * Binds the Windows multimedia wave API for recording and playback, with a struct that mirrors the
 * native buffer header. A caller opens a device to get a handle, prepares each header before
 * queuing it, and resets the device and unprepares the headers before closing it and freeing their
 * memory.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Zenvivia.App.Platform;

/// <summary>
/// Sequential layout keeps declaration order so the struct matches the native header; the nint
/// fields follow pointer width, so its size differs between 32- and 64-bit processes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WaveHeader
{
    public nint Data;
    public int BufferLength;
    public int BytesRecorded;
    public nint User;
    /// <summary>
    /// The driver sets status bits here, including the one that marks a buffer finished.
    /// </summary>
    public int Flags;
    public int Loops;
    public nint Next;
    public nint Reserved;
}

[SupportedOSPlatform("windows")]
internal static class WaveNative
{
    public const int Ok = 0;
    public const uint DefaultDevice = uint.MaxValue;
    public const uint CallbackEvent = 327680; // CALLBACK_EVENT

    [DllImport("winmm.dll")]
    public static extern uint waveInGetNumDevs();

    [DllImport("winmm.dll")]
    public static extern int waveInOpen(out nint device, uint id, ref WaveFormat format, nint callback, nint instance, uint flags);

    [DllImport("winmm.dll")]
    public static extern int waveInPrepareHeader(nint device, nint header, int size);

    [DllImport("winmm.dll")]
    public static extern int waveInUnprepareHeader(nint device, nint header, int size);

    [DllImport("winmm.dll")]
    public static extern int waveInAddBuffer(nint device, nint header, int size);

    [DllImport("winmm.dll")]
    public static extern int waveInStart(nint device);

    [DllImport("winmm.dll")]
    public static extern int waveInReset(nint device);

    [DllImport("winmm.dll")]
    public static extern int waveInClose(nint device);

    [DllImport("winmm.dll")]
    public static extern int waveOutOpen(out nint device, uint id, ref WaveFormat format, nint callback, nint instance, uint flags);

    [DllImport("winmm.dll")]
    public static extern int waveOutPrepareHeader(nint device, nint header, int size);

    [DllImport("winmm.dll")]
    public static extern int waveOutUnprepareHeader(nint device, nint header, int size);

    [DllImport("winmm.dll")]
    public static extern int waveOutWrite(nint device, nint header, int size);

    [DllImport("winmm.dll")]
    public static extern int waveOutReset(nint device);

    [DllImport("winmm.dll")]
    public static extern int waveOutClose(nint device);
}
