namespace Zenvivia.Core.Chat;

// Shaping the already-decoded voice before it reaches the speaker: time-stretch and
// resampling so it sounds slightly sharp and quick.
public static class SpeechShaper {
    // CSCore's sound-out renders at 44.1 kHz however many samples it is given, so the two
    // effects are folded into a single resample.
    public const int PlayerRate = 44100;
    public const double PitchRate = 0.86; // Below one: a higher, thinner voice
    public const double Tempo = 1.1;      // Above one: faster speech

    // ~23 ms analysis frame at 44.1 kHz: long enough to hold several vocal periods, short
    // enough that overlapping neighbours blend without smearing consonants.
    const int Frame = 1024;
    const int Hop = Frame / 2;
    const int Search = 441; // How far either way the waveform may be nudged to line up

    public static short[] Shape(PcmSound sound) {
        if (sound.SampleRate <= 0 || sound.Samples.Length == 0) return [];
        // A larger step plays the same samples faster and, being larger, higher; speeding
        // up by 10% while sounding a touch sharp needs the pair of them at that ratio.
        var source = (double)sound.SampleRate / PlayerRate;
        var shaped = Quicken(Resample(sound.Samples, source / PitchRate), Tempo);
        var samples = new short[shaped.Length];
        for (var index = 0; index < shaped.Length; index++)
            samples[index] = (short)Math.Round(Math.Clamp(shaped[index], -1f, 1f) * short.MaxValue);
        return samples;
    }

    // Cubic interpolation between the four nearest source samples. At most a quarter of a
    // sample in error, so its only perceptible effect is the transposition being asked for.
    internal static float[] Resample(float[] source, double step) {
        if (source.Length == 0 || step <= 0) return [];
        var last = source.Length - 1;
        // The count keeps the last position within the source: 5 samples at step 0.5 give 4 / 0.5
        // + 1 = 9.
        var samples = new float[(int)(last / step) + 1];
        for (var index = 0; index < samples.Length; index++) {
            var position = index * step;
            var whole = Math.Min((int)position, last);
            var fraction = (float)(position - whole);
            // At the edges the first or last sample stands in for missing neighbours.
            var before = source[Math.Max(whole - 1, 0)];
            var early = source[whole];
            var late = source[Math.Min(whole + 1, last)];
            var after = source[Math.Min(whole + 2, last)];
            // Catmull-Rom coefficients: at fraction 0 the result is exactly early, at 1 exactly
            // late.
            var quarter = -0.5f * before + 1.5f * early - 1.5f * late + 0.5f * after;
            var half = before - 2.5f * early + 2f * late - 0.5f * after;
            var slope = -0.5f * before + 0.5f * late;
            samples[index] = ((quarter * fraction + half) * fraction + slope) * fraction + early;
        }

        return samples;
    }

    // Overlap-add time stretching: analysis frames are taken every Hop source samples and
    // laid back out every Hop output samples, tempo times closer together. Lengthening by
    // that factor makes the result `tempo` times faster (use the reciprocal to stretch).
    // Where a frame's own phase would leave it cancelling its neighbour, the position is
    // nudged to the nearest waveform the two agree on, which is what keeps the voice clear
    // rather than reverberant.
    internal static float[] Quicken(float[] source, double tempo) {
        // Tempo near one, or fewer than two frames of input, returns the same array rather than a
        // copy.
        if (tempo <= 0 || Math.Abs(tempo - 1) < 0.001 || source.Length < Frame * 2) return source;
        var window = new float[Frame];
        for (var index = 0; index < Frame; index++)
            window[index] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * index / Frame));
        var total = (int)(source.Length / tempo);
        // Frame samples of slack let the last frame, which starts before total, be written whole
        // before the trim.
        var output = new float[total + Frame];
        var chosen = 0;
        for (var frame = 0; frame * Hop < total; frame++) {
            if (frame > 0) {
                // Each frame is taken one hop after the previous one in the source, aligned
                // with it where that is close, otherwise with the nearest waveform to an
                // ideal that the output's own length promises; the nudged result becomes the
                // next frame's starting point, so no further drift accumulates behind it.
                var natural = chosen + Hop;
                // Frame 3 at tempo 1.1: round(3 × 512 × 1.1) = 1690.
                var exact = (int)Math.Round(frame * Hop * tempo);
                // Each natural step lands about 51 samples (512 × 0.1) further behind exact, so a
                // search runs only once the gap passes Search.
                chosen = Math.Abs(natural - exact) <= Search ? natural : BestMatch(source, natural, exact);
            }

            var placed = frame * Hop;
            for (var offset = 0; offset < Frame && chosen + offset < source.Length; offset++) {
                // The first frame has no predecessor to blend with, so its opening half stays at
                // full level instead of fading in.
                var taper = frame == 0 && offset < Hop ? 1f : window[offset];
                output[placed + offset] += source[chosen + offset] * taper;
            }
        }

        return output[..total];
    }

    // Summed absolute difference over a hop's worth of samples at each candidate within
    // Search of the ideal, every second sample looked at so the search stays cheap.
    static int BestMatch(float[] source, int natural, int ideal) {
        var first = Math.Max(0, ideal - Search);
        var last = Math.Min(source.Length - 1, ideal + Search);
        // If the search range is empty, the clamped ideal is returned.
        var best = Math.Clamp(ideal, 0, source.Length - 1);
        var lowest = float.MaxValue;
        for (var candidate = first; candidate <= last; candidate++) {
            var difference = 0f;
            // Summing stops once this candidate is already no better than the best so far.
            for (var offset = 0; offset < Hop && difference < lowest; offset += 2) {
                // Positions past the end compare as silence.
                var expected = natural + offset < source.Length ? source[natural + offset] : 0;
                var actual = candidate + offset < source.Length ? source[candidate + offset] : 0;
                difference += Math.Abs(expected - actual);
            }

            // Strict less-than keeps the earliest candidate among equals.
            if (difference < lowest) (lowest, best) = (difference, candidate);
        }

        return best;
    }
}

// One block of microphone input, mono.
public sealed class AudioChunk(float[] samples, double sampleRate) {
    public float[] Samples { get; } = samples;
    public double SampleRate { get; } = sampleRate;
    public double Duration => SampleRate > 0 ? Samples.Length / SampleRate : 0;
}

// Why a capture attempt ended in error rather than delivering sound.
public sealed class MicrophoneException(MicrophoneFailure failure, string message,
    Exception? inner = null) : Exception(message, inner) {
    public MicrophoneFailure Failure { get; } = failure;
}

// One spoken segment, identified so the display can tell, between two readings of the
// playhead, that it has moved from one to the next.
public sealed class SpeechClip(object payload) {
    /// <summary>
    /// A fresh Guid per clip, so two clips with the same payload still differ.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public object Payload { get; } = payload;
}

// The host's audio hardware, as a voice exchange needs it. Kept behind this abstraction
// so the exchange can be run without a microphone or a speaker attached.
public sealed record VoiceConversationAudio(
    IMicrophoneCapture Microphone, ISpeechPlayer Player);

// The conversation's sense of time. Live uses the monotonic clock and real timers; a test
// substitutes an explicit clock it steps itself, so that how many times the session looks
// at the microphone, and at what moments, is decided by the test rather than by the size
// of the backlog it found.
public sealed record VoiceClock(Func<double> Now,
    Func<TimeSpan, System.Threading.CancellationToken, Task> Sleep) {
    public static VoiceClock Live { get; } = new(
        () => (double)System.Diagnostics.Stopwatch.GetTimestamp()
            / System.Diagnostics.Stopwatch.Frequency,
        Task.Delay);
}

// The single in-flight exchange, and the cut-off it exposes. Begin and Cancel always run
// on the qt thread, so no lock is needed: that is the thread Cancel is invoked from, and
// an exchange only ever begins or ends on it as well.
internal sealed class VoiceWork {
    System.Threading.CancellationTokenSource? source;

    public bool IsRunning => source != null;

    public System.Threading.CancellationToken Begin() {
        source = new();
        return source.Token;
    }

    public void Cancel() {
        // Clearing after cancelling makes IsRunning false at once; Finish clears without
        // cancelling.
        source?.Cancel();
        source = null;
    }

    public void Finish() => source = null;
}
