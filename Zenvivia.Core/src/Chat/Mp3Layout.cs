namespace Zenvivia.Core.Chat;

// The fixed-size records of an MP3 stream, without decoding them: whether a
// cached third-party file can drive the sample-accurate eye handoff at all,
// and where its frames start.
public readonly record struct Mp3Frame(int Offset, int Length);

/// <summary>The frame layout of one MP3 track.</summary>
public sealed record Mp3Layout(int SampleRate, int Channels, int BitRate,
    int SamplesPerFrame, IReadOnlyList<Mp3Frame> Frames) {
    // MPEG-1 Layer III: index 0 is unused; 0 and 15 are forbidden (free and
    // reserved). MPEG-2 and -2.5 share the lower table.
    static readonly int[] BitRatesV1 = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128,
        160, 192, 224, 256, 320];
    static readonly int[] BitRatesV2 = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96,
        112, 128, 144, 160];
    /// <summary>
    /// MPEG-1 rates; TryHeader halves them for MPEG-2 and quarters them for MPEG-2.5, so index 0
    /// gives 22050 or 11025.
    /// </summary>
    static readonly int[] SampleRatesV1 = [44100, 48000, 32000];

    public int MaxFrameLength => Frames.Count == 0 ? 0 : Frames.Max(frame => frame.Length);

    public static Mp3Layout? Parse(ReadOnlySpan<byte> data) {
        var position = SkipTag(data);
        var header = default(Header);
        var found = false;
        while (position + 4 <= data.Length) {
            if (TryHeader(data, position, out header)) {
                // A single header match could be coincidence inside a frame;
                // the next frame must agree on the stream's parameters too.
                var next = position + header.Length;
                // && binds tighter than ||, so a header whose next frame would run past the end is
                // accepted on its own.
                if (next + 4 > data.Length || TryHeader(data, next, out var following)
                    && Matches(header, following)) { found = true; break; }
            }

            position += 1;
        }

        if (!found) return null;
        var frames = new List<Mp3Frame>();
        long bytes = 0;
        var skipIndex = true; // A Xing/Info frame carries no audio of its own
        // The walk stops at the first frame that changes version, rate or channels, or is cut
        // short, so trailing tags are left out.
        while (position + 4 <= data.Length && TryHeader(data, position, out var current)
            && Matches(header, current) && position + current.Length <= data.Length) {
            if (!skipIndex || !IsIndexFrame(data.Slice(position, current.Length), current)) {
                frames.Add(new Mp3Frame(position, current.Length));
                bytes += current.Length;
            }

            skipIndex = false;
            position += current.Length;
        }

        if (frames.Count == 0) return null;
        // Average over kept frames: 100 frames of 417 bytes at 1152 samples and 44.1 kHz last
        // 2.612 s, giving 127706 bit/s.
        var seconds = (double)frames.Count * header.SamplesPerFrame / header.SampleRate;
        return new Mp3Layout(header.SampleRate, header.Channels,
            (int)Math.Round(bytes * 8 / seconds), header.SamplesPerFrame, frames);
    }

    // A leading ID3v2 tag is not audio, and its size is written in 7-bit groups.
    static int SkipTag(ReadOnlySpan<byte> data) {
        if (data.Length < 10 || !data[..3].SequenceEqual("ID3"u8)) return 0;
        // Bytes 00 00 02 01 give 2 << 7 | 1 = 257.
        var body = (data[6] & 0x7F) << 21 | (data[7] & 0x7F) << 14
            | (data[8] & 0x7F) << 7 | data[9] & 0x7F;
        var footer = (data[5] & 0x10) != 0 ? 10 : 0;
        return Math.Min(data.Length, 10 + body + footer);
    }

    /// <summary>
    /// Bit rate is not compared, so variable-bit-rate streams still count as one stream.
    /// </summary>
    static bool Matches(Header first, Header other) =>
        first.Version == other.Version && first.SampleRate == other.SampleRate
        && first.Channels == other.Channels;

    readonly record struct Header(int Version, int SampleRate, int Channels, int BitRate,
        int Length, int SideInfo, bool HasChecksum) {
        public int SamplesPerFrame => Version == 1 ? 1152 : 576;
    }

    // The 32-bit frame header, described in the MPEG audio specification.
    static bool TryHeader(ReadOnlySpan<byte> data, int position, out Header header) {
        header = default;
        if (position + 4 > data.Length) return false;
        var first = data[position + 1];
        var second = data[position + 2];
        var fourth = data[position + 3];
        if (data[position] != 0xFF || (first & 0xE0) != 0xE0) return false;
        var version = first >> 3 & 3;
        if (version == 1 || (first >> 1 & 3) != 1) return false;
        var bitRateIndex = second >> 4;
        var rateIndex = second >> 2 & 3;
        if (bitRateIndex is 0 or 15 || rateIndex == 3) return false;
        // Holds 1 for MPEG-1 and 2 for both MPEG-2 and 2.5; this, not the raw version bits,
        // becomes Header.Version.
        var layers = version == 3 ? 1 : 2;
        var sampleRate = SampleRatesV1[rateIndex] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
        var bitRate = (layers == 1 ? BitRatesV1 : BitRatesV2)[bitRateIndex] * 1000;
        var padded = second >> 1 & 1;
        var channels = fourth >> 6 == 3 ? 1 : 2;
        // Integer division truncates: 128 kbit/s at 44.1 kHz gives 144 × 128000 / 44100 = 417
        // bytes, 418 when padded.
        var length = (layers == 1 ? 144 : 72) * bitRate / sampleRate + padded;
        var sideInfo = layers == 1
            ? channels == 1 ? 17 : 32
            : channels == 1 ? 9 : 17;
        header = new Header(layers, sampleRate, channels, bitRate, length, sideInfo,
            (first & 1) == 0);
        // A frame must outrun its own header so the walk in Parse always advances.
        return length > 4;
    }

    // Encoders prepend a frame holding stream totals instead of audio.
    static bool IsIndexFrame(ReadOnlySpan<byte> frame, Header header) {
        // The tag follows header, optional CRC and side info: byte 21 for MPEG-1 mono, 36 for
        // stereo.
        var position = 4 + (header.HasChecksum ? 2 : 0) + header.SideInfo;
        if (position + 4 > frame.Length) return false;
        var tag = frame.Slice(position, 4);
        return tag.SequenceEqual("Xing"u8) || tag.SequenceEqual("Info"u8);
    }
}
