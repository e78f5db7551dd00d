/*
 * Converts a whole MP3 clip to 16-bit PCM with the system ACM codec. Decode parses the frame
 * layout and describes the source as MPEGLAYER3WAVEFORMAT and the target as PCM at the same rate
 * and channel count. It then opens one ACM stream and feeds it frames in groups of 32 through
 * Convert, which appends each group's output to one memory stream. Any failed step discards the
 * clip and returns null, and the stream is closed in every case.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Zenvivia.Core.Chat;

namespace Zenvivia.App.Platform;

/// <summary>
/// Decodes an MP3 clip through Windows' own MP3 codec (the Audio Compression Manager, msacm32), a few
/// frames at a time, into 16-bit PCM.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsMp3Decoder
{
    private const ushort Mp3Tag = 0x55;
    private const int FramesPerCall = 32;
    /// <summary>
    /// These are conversion flags: BlockAlign goes on each call, Start only on the first group and
    /// End only on the last.
    /// </summary>
    private const uint BlockAlign = 0x4, Start = 0x10, End = 0x20;

    /// <summary>The clip as PCM, or null when it is no MP3 or the codec cannot read it.</summary>
    public static PcmSound? Decode(byte[] audio)
    {
        // A clip that the layout parser rejects never reaches the codec.
        if (Mp3Layout.Parse(audio) is not { } layout)
            return null;

        // ExtraSize counts the fields after Format: Id 2 + Flags 4 + BlockSize 2 + FramesPerBlock
        // 2 + CodecDelay 2 = 12 bytes. The average rate turns kbit/s into bytes, so 128 gives
        // 16000. BlockSize allows for the longest frame in the clip.
        var source = new Mp3Format
        {
            Format = new WaveFormat
            {
                FormatTag = Mp3Tag,
                Channels = (ushort)layout.Channels,
                SamplesPerSecond = layout.SampleRate,
                AverageBytesPerSecond = layout.BitRate * 1000 / 8,
                BlockAlign = 1,
                ExtraSize = 12,
            },
            Id = 1,
            Flags = 2,
            BlockSize = (ushort)layout.MaxFrameLength,
            FramesPerBlock = 1,
            CodecDelay = 1393,
        };
        var target = WaveFormat.Pcm16(layout.SampleRate, layout.Channels);
        if (acmStreamOpen(out var stream, 0, ref source, ref target, 0, 0, 0, 0) != 0)
            return null;

        using var pcm = new MemoryStream();
        try
        {
            var frames = layout.Frames;
            for (var first = 0; first < frames.Count; first += FramesPerCall)
            {
                // With 70 frames the groups are 0–31, 32–63 and 64–69, so last is the index of the
                // final frame in each group.
                var last = Math.Min(frames.Count, first + FramesPerCall) - 1;
                var offset = frames[first].Offset;
                // The slice runs from the start of the first frame to the end of the last, so it
                // holds every byte between them.
                var length = frames[last].Offset + frames[last].Length - offset;
                // With 70 frames the first group gets BlockAlign|Start, the middle one BlockAlign
                // only and the last BlockAlign|End; a clip of 32 frames or fewer gets all three at
                // once.
                var flags = BlockAlign | (first == 0 ? Start : 0) | (last == frames.Count - 1 ? End : 0);
                if (!Convert(stream, audio.AsSpan(offset, length), flags, pcm))
                    return null;
            }
        }
        finally
        {
            // Closed even when a group fails and Decode returns null.
            acmStreamClose(stream, 0);
        }

        return PcmSound.FromPcm16(pcm.ToArray(), layout.Channels, layout.SampleRate);
    }

    private static bool Convert(nint stream, ReadOnlySpan<byte> mp3, uint flags, MemoryStream pcm)
    {
        // Asks the codec how many output bytes this input can produce, and the output buffer is
        // sized from that answer.
        if (acmStreamSize(stream, (uint)mp3.Length, out var outputSize, 0) != 0)
            return false;
        var input = Marshal.AllocHGlobal(mp3.Length);
        var output = Marshal.AllocHGlobal((int)outputSize);
        var header = new StreamHeader
        {
            Size = (uint)Marshal.SizeOf<StreamHeader>(),
            Source = input,
            SourceLength = (uint)mp3.Length,
            Target = output,
            TargetLength = outputSize,
        };
        try
        {
            // Copies the span into unmanaged memory, where the header points.
            Marshal.Copy(mp3.ToArray(), 0, input, mp3.Length);
            if (acmStreamPrepareHeader(stream, ref header, 0) != 0)
                return false;
            var converted = acmStreamConvert(stream, ref header, flags) == 0;
            if (converted)
            {
                // Only TargetLengthUsed bytes are valid output, so only those are copied.
                var bytes = new byte[header.TargetLengthUsed];
                Marshal.Copy(output, bytes, 0, bytes.Length);
                pcm.Write(bytes);
            }
            // Unprepared whether or not the conversion succeeded; both buffers are freed
            // afterwards.
            acmStreamUnprepareHeader(stream, ref header, 0);
            return converted;
        }
        finally
        {
            Marshal.FreeHGlobal(input);
            Marshal.FreeHGlobal(output);
        }
    }

    /// <summary>MPEGLAYER3WAVEFORMAT.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct Mp3Format
    {
        public WaveFormat Format;
        public ushort Id;
        public uint Flags;
        public ushort BlockSize;
        public ushort FramesPerBlock;
        public ushort CodecDelay;
    }

    /// <summary>ACMSTREAMHEADER, with the driver's reserved words sized for 64-bit Windows.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct StreamHeader
    {
        /// <summary>
        /// Set in Convert to the struct's own byte size.
        /// </summary>
        public uint Size;
        public uint Status;
        public nint User;
        public nint Source;
        public uint SourceLength;
        public uint SourceLengthUsed;
        public nint SourceUser;
        public nint Target;
        public uint TargetLength;
        public uint TargetLengthUsed;
        public nint TargetUser;
        public fixed uint Reserved[15];
    }

    /// <summary>
    /// Each ACM call returns 0 on success, and the callers treat any other value as failure.
    /// </summary>
    [DllImport("msacm32.dll")]
    private static extern int acmStreamOpen(out nint stream, nint driver, ref Mp3Format source, ref WaveFormat target, nint filter, nint callback, nint instance, uint flags);

    [DllImport("msacm32.dll")]
    private static extern int acmStreamSize(nint stream, uint input, out uint output, uint flags);

    [DllImport("msacm32.dll")]
    private static extern int acmStreamPrepareHeader(nint stream, ref StreamHeader header, uint flags);

    [DllImport("msacm32.dll")]
    private static extern int acmStreamConvert(nint stream, ref StreamHeader header, uint flags);

    [DllImport("msacm32.dll")]
    private static extern int acmStreamUnprepareHeader(nint stream, ref StreamHeader header, uint flags);

    [DllImport("msacm32.dll")]
    private static extern int acmStreamClose(nint stream, uint flags);
}
