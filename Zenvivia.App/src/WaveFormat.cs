using System.Runtime.InteropServices;

namespace Zenvivia.App.Platform;

/// <summary>
/// Mirrors the winmm WAVEFORMATEX layout (18 bytes, packed on 2), so the field order must stay as it is.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct WaveFormat
{
    public ushort FormatTag;
    public ushort Channels;
    public int SamplesPerSecond;
    public int AverageBytesPerSecond;
    public ushort BlockAlign;
    public ushort BitsPerSample;
    /// <summary>The bytes of format-specific data that follow the structure.</summary>
    public ushort ExtraSize;

    public const ushort PcmTag = 1;

    /// <summary>Uncompressed 16-bit PCM.</summary>
    public static WaveFormat Pcm16(int rate, int channels) => new()
    {
        FormatTag = PcmTag,
        Channels = (ushort)channels,
        SamplesPerSecond = rate,
        AverageBytesPerSecond = rate * channels * 2,
        BlockAlign = (ushort)(channels * 2),
        BitsPerSample = 16,
    };
}
