/*
 * Models an Opus stream as packet slices plus per-entry sample counts, with codec header data set
 * at init.
 */
namespace Zenvivia.Core.Transcriber;

public readonly record struct OpusPacket(int Start, int Length)
{
    public static OpusPacket Silence { get; } = new(-1, 0);

    /// <summary>
    /// Any negative Start counts as silence, whatever the Length.
    /// </summary>
    public bool IsSilence => Start < 0;
}

public sealed record OpusStream(
    int Channels,
    ValueArray<OpusPacket> Packets,
    ValueArray<int> Frames)
{
    public ValueArray<byte> CodecPrivate { get; init; } = [];
    public ulong CodecDelay { get; init; }

    // Seconds of audio: the total sample count at 48 kHz.
    public double Duration => Frames.Sum(count => (long)count) / 48000.0;
}
