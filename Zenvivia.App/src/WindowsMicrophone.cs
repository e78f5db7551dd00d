/*
 * Records the default input device and streams it as float chunks. StartAsync opens a Recording,
 * which queues four 100 ms blocks with the device and starts a background thread. The device sets
 * an event as blocks fill, and the thread converts each finished block, writes it to an unbounded
 * channel and hands the block back. StopAsync only raises a flag; the thread then releases the
 * device and completes the channel, which ends the caller's enumeration. One lock keeps starts and
 * stops from overlapping.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Channels;
using Zenvivia.Core.Chat;

namespace Zenvivia.App.Platform;

/// <summary>
/// The default recording device through winmm's waveIn: 48 kHz mono 16-bit, handed on in 100 ms
/// chunks from a worker thread until the record is stopped.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsMicrophone : IMicrophoneCapture
{
    private const int Rate = 48_000;
    /// <summary>
    /// 48000 / 10 = 4800 samples, or 9600 bytes per block; four blocks keep up to 400 ms queued
    /// with the device.
    /// </summary>
    private const int BlockSamples = Rate / 10;
    private const int BlockCount = 4;

    private readonly Lock gate = new();
    private Recording? recording;

    public Task<IAsyncEnumerable<AudioChunk>> StartAsync()
    {
        lock (gate)
        {
            // A recording that is still running is told to stop first, and its own thread releases
            // its device.
            recording?.Stop();
            if (WaveNative.waveInGetNumDevs() == 0)
                throw new MicrophoneException(MicrophoneFailure.Unavailable, "Микрофон не найден.");
            recording = Recording.Open() ?? throw new MicrophoneException(MicrophoneFailure.Unavailable, "Не удалось открыть микрофон.");
            return Task.FromResult(recording.Chunks);
        }
    }

    public Task StopAsync()
    {
        lock (gate)
        {
            recording?.Stop();
            recording = null;
        }
        return Task.CompletedTask;
    }

    private sealed class Recording
    {
        private readonly Channel<AudioChunk> chunks = Channel.CreateUnbounded<AudioChunk>();
        private readonly AutoResetEvent signal = new(false);
        private readonly nint[] blocks = new nint[BlockCount];
        private nint device;
        private volatile bool stopping;

        /// <summary>
        /// The enumeration ends once the worker thread completes the writer.
        /// </summary>
        public IAsyncEnumerable<AudioChunk> Chunks => chunks.Reader.ReadAllAsync();

        public static Recording? Open()
        {
            var recording = new Recording();
            var format = WaveFormat.Pcm16(Rate, 1);
            // CallbackEvent makes the device set signal each time a block is done, instead of
            // calling back into managed code.
            if (WaveNative.waveInOpen(out recording.device, WaveNative.DefaultDevice, ref format,
                    recording.signal.SafeWaitHandle.DangerousGetHandle(), 0, WaveNative.CallbackEvent) != WaveNative.Ok)
            {
                // No block has been allocated yet, so only the event needs disposing.
                recording.signal.Dispose();
                return null;
            }

            for (var index = 0; index < BlockCount; index++)
            {
                recording.blocks[index] = WaveBlock.Allocate(BlockSamples * 2);
                WaveNative.waveInPrepareHeader(recording.device, recording.blocks[index], WaveBlock.HeaderSize);
                WaveNative.waveInAddBuffer(recording.device, recording.blocks[index], WaveBlock.HeaderSize);
            }

            if (WaveNative.waveInStart(recording.device) != WaveNative.Ok)
            {
                // Release resets the device, unprepares and frees every block queued above, and
                // closes the device.
                recording.Release();
                return null;
            }

            new Thread(recording.Run) { IsBackground = true, Name = "Zenvivia microphone" }.Start();
            return recording;
        }

        public void Stop()
        {
            stopping = true;
            // Stop can arrive after the thread has already released and disposed the event; that
            // exception is ignored.
            try { signal.Set(); } catch (ObjectDisposedException) { }
        }

        private void Run()
        {
            try
            {
                while (!stopping)
                {
                    // The 100 ms timeout lets the loop notice stopping even when no signal comes.
                    signal.WaitOne(100);
                    foreach (var block in blocks)
                    {
                        if (stopping || !WaveBlock.IsDone(block))
                            continue;
                        // Bytes become 16-bit samples, so 9600 recorded bytes give 4800 samples.
                        var count = WaveBlock.Recorded(block) / 2;
                        var pcm = new short[count];
                        Marshal.Copy(WaveBlock.Data(block), pcm, 0, count);
                        var samples = new float[count];
                        for (var index = 0; index < count; index++)
                            samples[index] = pcm[index] / 32768f;
                        if (count > 0)
                            chunks.Writer.TryWrite(new AudioChunk(samples, Rate));
                        WaveBlock.Rearm(block);
                        // Rearm zeroes the recorded count, so the full length is set back before
                        // the block is queued again.
                        WaveBlock.SetLength(block, BlockSamples * 2);
                        WaveNative.waveInAddBuffer(device, block, WaveBlock.HeaderSize);
                    }
                }
            }
            catch (Exception)
            {
                // A device that fails mid-record ends the stream; the listener reports it as lost.
            }
            finally
            {
                Release();
                // Completing after Release ends the reader's loop whether the thread stopped or
                // failed.
                chunks.Writer.TryComplete();
            }
        }

        private void Release()
        {
            // Blocks come back through reset before they are unprepared, and the device closes last.
            WaveNative.waveInReset(device);
            // Skips slots that hold no block.
            foreach (var block in blocks.Where(block => block != 0))
            {
                WaveNative.waveInUnprepareHeader(device, block, WaveBlock.HeaderSize);
                WaveBlock.Free(block);
            }
            WaveNative.waveInClose(device);
            signal.Dispose();
        }
    }
}
