using System.Runtime.InteropServices;

namespace Zenvivia.App.Platform;

/// <summary>
/// One winmm buffer in unmanaged memory: a <see cref="WaveHeader"/> with its data right behind it,
/// so the device can keep both while the managed side moves on.
/// </summary>
internal static class WaveBlock
{
    /// <summary>WHDR_DONE: the device has finished with the block.</summary>
    private const int Done = 1;

    public static readonly int HeaderSize = Marshal.SizeOf<WaveHeader>();

    /// <summary>A block with room for <paramref name="bytes"/> bytes, the whole of it in use.</summary>
    public static nint Allocate(int bytes)
    {
        var block = Marshal.AllocHGlobal(HeaderSize + bytes);
        Marshal.StructureToPtr(new WaveHeader { Data = block + HeaderSize, BufferLength = bytes }, block, false);
        return block;
    }

    public static void Free(nint block) => Marshal.FreeHGlobal(block);

    public static nint Data(nint block) => Marshal.PtrToStructure<WaveHeader>(block).Data;

    public static bool IsDone(nint block) => (Marshal.PtrToStructure<WaveHeader>(block).Flags & Done) != 0;

    /// <summary>The bytes a recorded block holds.</summary>
    public static int Recorded(nint block) => Marshal.PtrToStructure<WaveHeader>(block).BytesRecorded;

    /// <summary>How many of the block's bytes the device plays (or may fill).</summary>
    public static void SetLength(nint block, int bytes) => Update(block, (ref WaveHeader header) => header.BufferLength = bytes);

    /// <summary>Clears the done mark (the prepared mark stays) before the block goes back to the device.</summary>
    public static void Rearm(nint block) => Update(block, (ref WaveHeader header) => { header.Flags &= ~Done; header.BytesRecorded = 0; });

    private delegate void Change(ref WaveHeader header);

    private static void Update(nint block, Change change)
    {
        var header = Marshal.PtrToStructure<WaveHeader>(block);
        change(ref header);
        Marshal.StructureToPtr(header, block, false);
    }
}
