using System.Buffers.Binary;
using System.Text;

namespace Zenvivia.UI.Transcriber;

/// <summary>What a downloaded recording is: its container, read from the first bytes, and a WAV's length.</summary>
public static class RecordingAudio
{
    /// <summary>"wav", "ogg", "webm", "mp3" or "m4a"; "bin" when the bytes name no known container.</summary>
    public static string FileExtension(byte[] audio)
    {
        bool Starts(string magic, int at = 0) => audio.Length >= at + magic.Length && Encoding.ASCII.GetString(audio, at, magic.Length) == magic;
        if (Starts("RIFF") && Starts("WAVE", 8)) return "wav";
        if (Starts("OggS")) return "ogg";
        if (audio.Length >= 4 && audio[0] == 0x1A && audio[1] == 0x45 && audio[2] == 0xDF && audio[3] == 0xA3) return "webm";
        if (Starts("ID3") || (audio.Length >= 2 && audio[0] == 0xFF && (audio[1] & 0xE0) == 0xE0)) return "mp3";
        if (Starts("ftyp", 4)) return "m4a";
        return "bin";
    }

    /// <summary>The length in seconds of a PCM WAV file; null for anything else.</summary>
    public static double? WaveSeconds(ReadOnlySpan<byte> audio)
    {
        if (audio.Length < 12 || !audio[..4].SequenceEqual("RIFF"u8) || !audio[8..12].SequenceEqual("WAVE"u8)) return null;
        var byteRate = 0;
        for (var at = 12; at + 8 <= audio.Length;)
        {
            var size = BinaryPrimitives.ReadInt32LittleEndian(audio[(at + 4)..]);
            if (audio.Slice(at, 4).SequenceEqual("fmt "u8) && at + 16 <= audio.Length) byteRate = BinaryPrimitives.ReadInt32LittleEndian(audio[(at + 16)..]);
            if (audio.Slice(at, 4).SequenceEqual("data"u8)) return byteRate > 0 ? (double)Math.Min(size, audio.Length - at - 8) / byteRate : null;
            at += 8 + size + (size & 1);
        }
        return null;
    }
}
