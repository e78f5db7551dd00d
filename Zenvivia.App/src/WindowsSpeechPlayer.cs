using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

using Zenvivia.Core.Chat;

namespace Zenvivia.App.Platform;

[SupportedOSPlatform("windows")]
internal sealed class WindowsSpeechPlayer(Action<Action> post) : ISpeechPlayer
{
    private Action<double>? onLevel;
    private Action? onDrained;
    private Output? output;
    /// <summary>
    /// Counts enqueued clips whose last block has not been reported yet. Reaching zero fires
    /// onDrained once.
    /// </summary>
    private int outstanding;
    /// <summary>
    /// Clear and ShutDown bump this, so blocks queued before them report an old value and are
    /// ignored.
    /// </summary>
    private int generation;
    private double smoothed;

    public bool IsPlaying => outstanding > 0;

    public bool IsEchoFree => false;

    public void Start(Action<double>? onLevel, Action? onDrained)
    {
        this.onLevel = onLevel;
        this.onDrained = onDrained;
    }

    // WAV and MP3 both decode, so the engine is not tied to one voice's container.
    public Task<SpeechClip?> PrepareAsync(byte[] audio) => Task.Run(() =>
    {
        try
        {
            // WAV is tried first, and a null result falls through to MP3.
            PcmSound? sound = WavFile.Read(audio) ?? WindowsMp3Decoder.Decode(audio);
            if (sound is null)
            {
                return null;
            }

            short[] samples = SpeechShaper.Shape(sound);
            // A clip with no samples is never queued.
            return samples.Length == 0 ? null : new SpeechClip(samples);
        }
        catch (Exception)
        {
            // A clip that fails to decode is dropped rather than thrown to the caller.
            return null;
        }
    });

    public void Enqueue(SpeechClip clip)
    {
        outstanding++;
        // Built on first use, and again after ShutDown, which starts a fresh device and worker.
        output ??= new Output(post, Played, SpeechLevel);
        // A payload that is not short[] plays as an empty phrase, which still reports its end and
        // brings outstanding down.
        output.Play(clip.Payload as short[] ?? [], generation);
    }

    public void Clear()
    {
        // Bumped before Flush, so any report the worker has already posted carries an old
        // generation. onDrained is not raised on a clear.
        generation++;
        outstanding = 0;
        smoothed = 0;
        output?.Flush();
    }

    public void ShutDown()
    {
        generation++;
        outstanding = 0;
        smoothed = 0;
        // Close stops the worker, which resets and releases the device itself.
        output?.Close();
        output = null;
    }

    private void Played(int played)
    {
        // A reply cleared since the block was queued has already left the phase.
        if (played != generation || outstanding == 0)
        {
            return;
        }

        outstanding--;
        if (outstanding > 0)
        {
            return;
        }

        smoothed = 0;
        // The level drops to zero before drained is signalled.
        onLevel?.Invoke(0);
        onDrained?.Invoke();
    }

    // Smooths the level so the orb sways with the voice rather than trembling on every block,
    // while still letting it fall back quickly between words.
    private void SpeechLevel(double rms, double duration, int played)
    {
        // Keeps a late block from lifting the indicator after a clear, or after it was set to
        // zero.
        if (played != generation || !IsPlaying)
        {
            return;
        }

        // Closes 1 - 0.65^(duration × 60) of the gap, so 0.65 is kept per 60 Hz frame. A
        // 1024-sample block lasts about 0.023 s, or 1.39 frames, so it moves about 45% toward that
        // block's rms.
        smoothed += (rms - smoothed) * (1 - Math.Pow(0.65, duration * 60));
        // Gain of 4, clipped to 1: a smoothed rms of 0.25 or more shows full.
        onLevel?.Invoke(Math.Min(1, smoothed * 4));
    }

    // Plays queued phrases on the default device from a worker thread, a few blocks at a time.
    private sealed class Output
    {
        /// <summary>
        /// At 44.1 kHz a block lasts about 23 ms, so four blocks keep about 93 ms queued on the
        /// device.
        /// </summary>
        private const int BlockSamples = 1024;
        private const int BlockCount = 4;

        private readonly Action<Action> post;
        private readonly Action<int> played;
        private readonly Action<double, double, int> level;
        private bool isFlushing;
        private bool isClosing;
        private readonly Lock gate = new();
        private readonly Queue<Phrase> pending = new();
        /// <summary>
        /// Also handed to waveOutOpen, so the device sets it whenever a block finishes.
        /// </summary>
        private readonly AutoResetEvent signal = new(false);

        public Output(Action<Action> post, Action<int> played, Action<double, double, int> level)
        {
            this.post = post;
            this.played = played;
            this.level = level;
            new Thread(Run) { IsBackground = true, Name = "Zenvivia speech" }.Start();
        }

        public void Play(short[] pcm, int generation)
        {
            lock (gate)
            {
                pending.Enqueue(new Phrase(pcm, generation));
            }

            Wake();
        }

        public void Flush()
        {
            lock (gate)
            {
                pending.Clear();
                isFlushing = true;
            }

            Wake();
        }

        public void Close()
        {
            lock (gate)
            {
                pending.Clear();
                isClosing = true;
            }

            Wake();
        }

        // The worker disposes the signal when it ends, so a late wake-up is ignored.
        private void Wake()
        {
            try
            {
                signal.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private Phrase? Next()
        {
            lock (gate)
            {
                // A pending flush holds back newer phrases until the worker has handled it.
                return !isFlushing && pending.TryDequeue(out Phrase? phrase) ? phrase : null;
            }
        }

        private void Run()
        {
            IntPtr device = IntPtr.Zero;
            IntPtr[] blocks = new IntPtr[BlockCount];
            Tag?[] tags = new Tag?[BlockCount];
            try
            {
                bool open = Open(out device, blocks);
                Phrase? current = null;
                long progress = Stopwatch.GetTimestamp();
                while (true)
                {
                    // The 50 ms timeout still polls the flags and the stall clock when no event
                    // arrives.
                    signal.WaitOne(50);
                    bool flush;
                    lock (gate)
                    {
                        // Close wins over a pending flush.
                        if (isClosing)
                        {
                            break;
                        }

                        flush = isFlushing;
                        isFlushing = false;
                    }

                    if (flush)
                    {
                        if (open)
                        {
                            // Reset hands back every queued block as done. Clearing the tags keeps
                            // those blocks from reporting, since Clear has already zeroed the
                            // count.
                            WaveNative.waveOutReset(device);
                        }

                        Array.Clear(tags);
                        current = null;
                    }

                    if (open)
                    {
                        // One item can span several blocks. The word is dropped from the phase
                        // only when its last block has played, so the orb finishes with the voice.
                        bool playing = current is not null || tags.Any(tag => tag is not null);
                        // Idle time with nothing in flight does not count as a stall.
                        if (Reap(blocks, tags) || !playing)
                        {
                            progress = Stopwatch.GetTimestamp();
                        }

                        // A device that has played nothing for too long is given up.
                        open = Stopwatch.GetElapsedTime(progress) <= Stalled && Fill(device, blocks, tags, ref current);
                        if (open)
                        {
                            continue;
                        }

                        WaveNative.waveOutReset(device);
                        // Reports the endings still in flight so the reply can drain.
                        foreach (Tag last in tags.OfType<Tag>().Where(tag => tag.IsLast))
                        {
                            Report(last.Generation);
                        }

                        Array.Clear(tags);
                    }

                    // With no device there is nowhere to play, so queued phrases are reported
                    // as played and the reply still ends.
                    if (current is not null)
                    {
                        // current is non-null only until its last block is written, so no phrase
                        // is reported twice.
                        Report(current.Generation);
                    }

                    current = null;
                    while (Next() is { } phrase)
                    {
                        Report(phrase.Generation);
                    }
                }
            }
            catch (Exception)
            {
                // The voice is an experience, not the product.
            }
            finally
            {
                if (device != IntPtr.Zero)
                {
                    // Blocks must come back through reset before they can be unprepared, and be
                    // unprepared before the device closes. The signal goes last because the device
                    // may set it until then.
                    WaveNative.waveOutReset(device);
                    foreach (IntPtr block in blocks.Where(block => block != IntPtr.Zero))
                    {
                        WaveNative.waveOutUnprepareHeader(device, block, WaveBlock.HeaderSize);
                    }

                    WaveNative.waveOutClose(device);
                }

                foreach (IntPtr block in blocks.Where(block => block != IntPtr.Zero))
                {
                    WaveBlock.Free(block);
                }

                signal.Dispose();
            }
        }

        private void Report(int generation) =>
            post(() => played(generation));

        private bool Open(out IntPtr device, IntPtr[] blocks)
        {
            WaveFormat format = WaveFormat.Pcm16(44100, 1);
            IntPtr handle = signal.SafeWaitHandle.DangerousGetHandle();
            if (WaveNative.waveOutOpen(out device, WaveNative.DefaultDevice, ref format, handle, IntPtr.Zero, WaveNative.CallbackEvent) != WaveNative.Ok)
            {
                device = IntPtr.Zero;
                return false;
            }

            for (int block = 0; block < blocks.Length; block++)
            {
                blocks[block] = WaveBlock.Allocate(BlockSamples * 2);
                if (WaveNative.waveOutPrepareHeader(device, blocks[block], WaveBlock.HeaderSize) != WaveNative.Ok)
                {
                    // The device stays open here. The finally block in Run closes it and frees the
                    // blocks allocated so far.
                    return false;
                }
            }

            return true;
        }

        // Releases finished blocks. True when something finished playing, so the caller can
        // tell a draining engine from one that has heard nothing at all.
        private bool Reap(IntPtr[] blocks, Tag?[] tags)
        {
            bool any = false;
            for (int block = 0; block < blocks.Length; block++)
            {
                Tag? tag = tags[block];
                if (tag is null || !WaveBlock.IsDone(blocks[block]))
                {
                    continue;
                }

                tags[block] = null;
                any = true;
                // Near-silent blocks leave the level alone.
                if (tag.Rms > 0.0001)
                {
                    // Posted before Report, so a last block's level lands before Played zeroes the
                    // indicator.
                    post(() => level(tag.Rms, tag.Duration, tag.Generation));
                }

                if (tag.IsLast)
                {
                    Report(tag.Generation);
                }
            }

            return any;
        }

        // Returns false when the device could not take a block, so the caller can tell a draining
        // engine from one that has nowhere to put what it is given.
        private bool Fill(IntPtr device, IntPtr[] blocks, Tag?[] tags, ref Phrase? current)
        {
            for (int block = 0; block < blocks.Length; block++)
            {
                if (tags[block] is not null)
                {
                    continue;
                }

                current ??= Next();
                if (current is null)
                {
                    return true;
                }

                int count = Math.Min(BlockSamples, current.Pcm.Length - current.Position);
                // For an empty phrase this is true with count 0.
                bool last = current.Position + count >= current.Pcm.Length;
                Span<short> samples = current.Pcm.AsSpan(current.Position, count);
                if (count > 0)
                {
                    Marshal.Copy(current.Pcm, current.Position, WaveBlock.Data(blocks[block]), count);
                }

                // An empty phrase still sends one silent sample, so its end is reported like any other.
                if (count == 0)
                {
                    Marshal.WriteInt16(WaveBlock.Data(blocks[block]), 0);
                }

                // Length is in bytes, two per sample, and never less than one sample.
                WaveBlock.SetLength(blocks[block], Math.Max(count, 1) * 2);
                WaveBlock.Rearm(blocks[block]);
                if (WaveNative.waveOutWrite(device, blocks[block], WaveBlock.HeaderSize) != WaveNative.Ok)
                {
                    // The block stays untagged and the phrase keeps its position. The caller then
                    // gives up the device.
                    return false;
                }

                // Duration is in seconds: 1024 samples is about 0.023 s.
                tags[block] = new Tag(current.Generation, last, Zenvivia.Core.Chat.Pcm.Rms(samples), count / 44100d);
                current.Position += count;
                if (last)
                {
                    current = null;
                }
            }

            return true;
        }

        private static readonly TimeSpan Stalled = TimeSpan.FromSeconds(2);

        private sealed record Tag(int Generation, bool IsLast, double Rms, double Duration);

        private sealed class Phrase(short[] pcm, int generation)
        {
            public short[] Pcm { get; } = pcm;
            public int Generation { get; } = generation;
            public int Position { get; set; }
        }
    }
}
