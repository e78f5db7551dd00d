/*
 * Runs one press-to-talk dictation: StartAsync loads the host config, optionally opens a speech
 * socket, waits for the previous microphone shutdown, then starts capture. CaptureAsync feeds each
 * audio chunk to Process, which updates the waveform, keeps a final-quality copy of the utterance,
 * and queues stream frames that PumpAsync sends. Socket events append phrases to Transcript, and a
 * socket close is routed through SocketClosed. StopAsync moves to Processing and returns a task
 * that FinishStop or Cancel resolves, either from a final transcription of the kept samples or
 * after waiting for the stream's tail. Every awaited step is tagged with the run counter, so a
 * continuation from a cancelled or replaced run does nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Zenvivia.Core.Chat;

/// <summary>The answer-mic dictation state machine: canonical state and its view projection.</summary>
public sealed class DictationModel
{
    /// <summary>
    /// Passed to each new LevelMeter, so consecutive entries in Levels are this far apart.
    /// </summary>
    public const double LevelStep = 0.054;
    /// <summary>
    /// Process trims Levels to this many of the newest entries.
    /// </summary>
    public const int LevelHistory = 240;
    /// <summary>
    /// Compared against differences of clock.Now() in the tail wait: it gives up this long after it
    /// began, or TailSilence after the last phrase once any text has been heard.
    /// </summary>
    internal const double TailMaxWait = 13;
    internal const double TailSilence = 5;
    /// <summary>
    /// A final transcription still running after this long is abandoned and counted as failed.
    /// </summary>
    internal static readonly TimeSpan FinalTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// The tail wait checks once after TailFirstCheck and then every TailPoll.
    /// </summary>
    internal static readonly TimeSpan TailFirstCheck = TimeSpan.FromMilliseconds(300);
    internal static readonly TimeSpan TailPoll = TimeSpan.FromMilliseconds(200);

    private readonly IDictationService service;
    private readonly IMicrophoneCapture microphone;
    private readonly VoiceClock clock;
    private readonly List<double> levels = [];

    /// <summary>
    /// Backing fields are written directly by Process and Demo, which bypasses Set and its Changed
    /// event.
    /// </summary>
    private DictationPhase phase;
    private double level;
    private string transcript = "";
    private string? error;

    // The capture run in progress: permission, config and socket handshake all await, so every
    // completion re-checks which run it belongs to and considers whether the user already let go.
    private int run;
    private bool isStreaming = true;
    private bool isFinalEnabled;
    /// <summary>
    /// The meter and both downsamplers are replaced on every start, so no state carries over from
    /// the previous run.
    /// </summary>
    private LevelMeter meter = new(LevelStep);
    private PcmDownsampler streamDownsampler = new(8000);
    private PcmDownsampler finalDownsampler = new(DictationService.FinalSampleRate);

    // The recording socket, its sender and the task owning the events.
    private ISpeechSocket? socket;
    /// <summary>
    /// Unbounded queue written by Process and StopAsync and drained by PumpAsync; completing it in
    /// Cleanup ends the pump.
    /// </summary>
    private Channel<byte[]>? outbox;
    /// <summary>
    /// Turns true at the first socket event, and Process only queues audio once it is set.
    /// wasSocketOpened stays true until the next stream opens, which separates a dropped stream
    /// from one that never connected.
    /// </summary>
    private bool isSocketOpen;
    private bool wasSocketOpened;
    /// <summary>
    /// Clock time of the latest phrase, reset to 0 at each start.
    /// </summary>
    private double lastPhraseAt;

    // The whole utterance at final quality and its length cap. Retained even while streaming so
    // the transcription can fall back to it, since the streaming text ends without punctuation.
    private readonly List<short> finalSamples = [];
    /// <summary>
    /// Sample-count cap, FinalMaxDuration times FinalSampleRate, truncated toward zero by the int
    /// cast.
    /// </summary>
    private int finalLimit;
    private double finalMaxDuration = DictationConfig.DefaultFinalMaxDuration;
    /// <summary>
    /// Once set, no more samples are kept; the chunk that would overflow is dropped whole rather
    /// than partly kept.
    /// </summary>
    private bool isTruncated;
    /// <summary>
    /// Set when the final transcription returned null; FinishStop reports FinalFailed only if it
    /// also has no text.
    /// </summary>
    private bool hasFinalFailed;

    /// <summary>
    /// The task StopAsync handed out; FinishStop and Cancel each take it and clear the field, so
    /// only one of them resolves it.
    /// </summary>
    private TaskCompletionSource<string>? stopCompletion;
    /// <summary>
    /// SocketClosed reads this to finish a pending stop with the text the stream had produced.
    /// </summary>
    private bool isWaitingForTail;

    /// <summary>
    /// Each background task runs on a token from its VoiceWork's Begin and is stopped through that
    /// VoiceWork's Cancel.
    /// </summary>
    private readonly VoiceWork captureWork = new();
    private readonly VoiceWork socketWork = new();
    private readonly VoiceWork finalWork = new();
    private readonly VoiceWork tailWork = new();

    // The previous capture session tearing down. A start waits for it so a device the next one
    // has to open is already free.
    private Task? microphoneStop;

    /// <summary>
    /// Without a clock the live one is used.
    /// </summary>
    public DictationModel(IDictationService service, IMicrophoneCapture microphone, VoiceClock? clock = null)
    {
        this.service = service;
        this.microphone = microphone;
        this.clock = clock ?? VoiceClock.Live;
    }

    /// <summary>
    /// Fired once per model-level mutation, so the view tracks this single object instead of each
    /// of its properties.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Every public setter goes through Set, so Changed fires only when the value actually changes.
    /// </summary>
    public DictationPhase Phase { get => phase; private set => Set(ref phase, value); }
    public double Level { get => level; private set => Set(ref level, value); }

    /// <summary>The recent levels, one LevelStep apart.</summary>
    public IReadOnlyList<double> Levels => levels;

    public string Transcript { get => transcript; private set => Set(ref transcript, value); }
    public string? Error { get => error; private set => Set(ref error, value); }

    public bool IsRecording => Phase == DictationPhase.Recording;
    public bool IsProcessing => Phase == DictationPhase.Processing;

    public void DismissError() => Error = null;

    /// <summary>
    /// Uses the default equality comparer; assigning the same value, such as null to an already
    /// null Error, raises nothing.
    /// </summary>
    private void Set<T>(ref T field, T value)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        Changed?.Invoke();
    }

    /// <summary>The user pressed the microphone. Asks for permission, turns recording on.</summary>
    public async Task StartAsync()
    {
        // Pressing again while Starting, Recording or Processing is ignored.
        if (Phase != DictationPhase.Idle)
        {
            return;
        }

        // Every continuation below compares this id with run; Cancel increments run, which makes
        // all of them stale.
        var current = ++run;
        Phase = DictationPhase.Starting;
        Error = null;
        Transcript = "";
        Level = 0;
        // Clearing the list bypasses Set, so Changed is raised by hand, and only when something
        // was removed.
        if (levels.Count > 0)
        {
            levels.Clear();
            Changed?.Invoke();
        }

        lastPhraseAt = 0;
        DictationConfig config;
        try
        {
            config = await service.ConfigAsync();
        }
        catch (Exception failure)
        {
            // A failure that arrives after the run was replaced is dropped without touching state.
            if (current != run)
            {
                return;
            }

            Phase = DictationPhase.Idle;
            // Signed-out and 401/403 failures ask the user to sign in; anything else reports a
            // config failure.
            Error = IsAuthFailure(failure) ? Texts.AuthRequired : Texts.ConfigFailed;
            return;
        }

        if (current != run)
        {
            return;
        }

        // A host without a stream or the final model would not answer, and a recording nothing
        // can transcribe is worse than none.
        isStreaming = config.IsStreamingAvailable;
        isFinalEnabled = config.IsFinalAvailable;
        finalSamples.Clear();
        isTruncated = false;
        hasFinalFailed = false;
        finalMaxDuration = config.FinalMaxDuration;
        // For a FinalMaxDuration of 300, the cap is 300 times FinalSampleRate samples.
        finalLimit = (int)(config.FinalMaxDuration * DictationService.FinalSampleRate);
        meter = new LevelMeter(LevelStep);
        streamDownsampler = new PcmDownsampler(config.StreamSampleRate);
        finalDownsampler = new PcmDownsampler(DictationService.FinalSampleRate);
        if (!isStreaming && !isFinalEnabled)
        {
            Phase = DictationPhase.Idle;
            Error = Texts.NotConfigured;
            return;
        }

        IAsyncEnumerable<AudioChunk> reader;
        try
        {
            if (isStreaming)
            {
                // OpenStreamAsync closes its socket itself if the run changed; the check below
                // also catches a socket that closed during start and already reset Phase to Idle.
                await OpenStreamAsync(current);
            }

            if (current != run || Phase != DictationPhase.Starting)
            {
                return;
            }

            // The field is read before awaiting because StopMicrophone may replace it meanwhile.
            var released = microphoneStop;
            if (released != null)
            {
                await released;
            }

            reader = await microphone.StartAsync();
            // The microphone came up for a run that is no longer current, so its shutdown is
            // queued at once.
            if (current != run || Phase != DictationPhase.Starting)
            {
                StopMicrophone();
                return;
            }

            // Recording is set before capture starts so that Process accepts the first chunk.
            Phase = DictationPhase.Recording;
            VoiceTasks.Start(cancellation => CaptureAsync(reader, current, cancellation), captureWork.Begin());
        }
        catch (Exception failure)
        {
            if (current != run)
            {
                return;
            }

            // Cleanup closes a socket that opened before the failure.
            Cleanup();
            Phase = DictationPhase.Idle;
            Error = StartFailure(failure);
        }
    }

    private async Task OpenStreamAsync(int current)
    {
        // Opening is not cancellable; staleness is handled by closing the result afterwards.
        var opened = await service.OpenStreamAsync(CancellationToken.None);
        if (current != run)
        {
            opened.Close();
            return;
        }

        socket = opened;
        // Both flags turn true only when the first event arrives in Handle.
        isSocketOpen = false;
        wasSocketOpened = false;

        var frames = Channel.CreateUnbounded<byte[]>();
        outbox = frames;
        // The pump runs on the thread pool, outside any VoiceWork, and ends when Cleanup completes
        // the outbox.
        VoiceTasks.Forget(Task.Run(() => PumpAsync(frames.Reader, opened)));
        VoiceTasks.Start(cancellation => ReadSocketAsync(opened, current, cancellation), socketWork.Begin());
    }

    /// <summary>
    /// Sends the outbox in order off the main actor. A failed send is the same failure as the
    /// receiving end ending, so it is left to it.
    /// </summary>
    private static async Task PumpAsync(ChannelReader<byte[]> frames, ISpeechSocket socket)
    {
        // Frames go out one at a time in queue order, and a failed send is swallowed so later
        // frames are still drained.
        await foreach (var frame in frames.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                await socket.SendAsync(frame).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }
    }

    private async Task ReadSocketAsync(ISpeechSocket opened, int current, CancellationToken cancellation)
    {
        SpeechSocketClosedException closed;
        try
        {
            // A sequence that ends without throwing is treated as a close without a code.
            await foreach (var item in opened.Events.WithCancellation(cancellation))
            {
                Handle(item, current);
            }

            closed = new SpeechSocketClosedException(null);
        }
        catch (SpeechSocketClosedException carried)
        {
            // Keeps the close code and the auth flag that SocketClosed branches on.
            closed = carried;
        }
        catch (Exception)
        {
            // The sequence only throws on a send or a receive error; a read that neither carried
            // a code nor failed any better is still a close.
            closed = new SpeechSocketClosedException(null);
        }

        // Reached on every exit, including cancellation; SocketClosed checks the token itself.
        SocketClosed(closed, current, cancellation);
    }

    /// <summary>Turns the levels into the waveform and accumulates the audio the transcription reads.</summary>
    private async Task CaptureAsync(IAsyncEnumerable<AudioChunk> chunks, int current, CancellationToken cancellation)
    {
        try
        {
            // Errors from the microphone stream are swallowed, and any end of it goes to
            // CaptureEnded.
            await foreach (var chunk in chunks.WithCancellation(cancellation))
            {
                Process(chunk, current);
            }
        }
        catch (Exception)
        {
        }

        CaptureEnded(current, cancellation);
    }

    private void Process(AudioChunk chunk, int current)
    {
        // Chunks arriving after a stop, or for a stale run, are ignored.
        if (current != run || Phase != DictationPhase.Recording)
        {
            return;
        }

        // Each raw level is scaled by 18 and clamped to 1: raw 0.03 gives 0.54, and raw 0.07 gives
        // 1.26, which becomes 1. The fields are written directly, and Changed fires once per chunk
        // that produced any level.
        var pushed = meter.Push(chunk);
        foreach (var raw in pushed)
        {
            level = Math.Min(1, raw * 18);
            levels.Add(level);
        }

        // With 250 entries, the first 10 are removed and the newest 240 remain.
        if (levels.Count > LevelHistory)
        {
            levels.RemoveRange(0, levels.Count - LevelHistory);
        }

        if (pushed.Count > 0)
        {
            Changed?.Invoke();
        }

        // If the list holds finalLimit minus 100 samples and a chunk converts to 150, the chunk is
        // dropped, isTruncated is set, and later chunks are not converted at all.
        if (isFinalEnabled && !isTruncated)
        {
            var converted = finalDownsampler.Push(chunk);
            if (finalSamples.Count + converted.Length > finalLimit)
            {
                isTruncated = true;
            }
            else
            {
                finalSamples.AddRange(converted);
            }
        }

        // Stream audio is downsampled and queued only after the socket has delivered an event.
        if (isSocketOpen && outbox is { } channel)
        {
            var samples = streamDownsampler.Push(chunk);
            if (samples.Length > 0)
            {
                channel.Writer.TryWrite(Pcm.Bytes(samples));
            }
        }
    }

    private void CaptureEnded(int current, CancellationToken cancellation)
    {
        // Skipped for a stale run, after a stop, or when cancelled, so reaching the lines below
        // means the microphone stream ended by itself.
        if (current != run || Phase != DictationPhase.Recording || cancellation.IsCancellationRequested)
        {
            return;
        }

        // A cancelled run completes by cancelling, and the exit is the stop the user asked for.
        Level = 0;
        // Phase stays Recording, so the user can still stop and send what was recognised.
        Error = Texts.MicrophoneLost;
    }

    private void Handle(SpeechSocketEvent item, int current)
    {
        if (current != run)
        {
            return;
        }

        // Any event, text or not, marks the socket open.
        isSocketOpen = true;
        wasSocketOpened = true;
        // Non-text events and frames that yield no phrase add nothing to the transcript.
        if (item is not SpeechSocketEvent.Text text || DictationFrame.Phrase(text.Frame) is not { } phrase)
        {
            return;
        }

        // Phrases are joined by one space: "hello" and then "world" give "hello world".
        Transcript = transcript.Length == 0 ? phrase : $"{transcript} {phrase}";
        lastPhraseAt = clock.Now();
    }

    /// <summary>
    /// Carries both the server close and the receive failure the model treats the same way.
    /// </summary>
    private void SocketClosed(SpeechSocketClosedException closed, int current, CancellationToken cancellation)
    {
        // Cleanup nulls the socket and cancels socketWork, so a close that Cleanup itself caused
        // is ignored.
        if (current != run || socket == null || cancellation.IsCancellationRequested)
        {
            return;
        }

        isSocketOpen = false;
        // Read before any Cleanup below resets isWaitingForTail.
        var finishing = isWaitingForTail;

        // On an auth close, a pending stop resolves with the text so far and anything else is torn
        // down; the sign-in error is set last so it wins over any message set along the way.
        if (closed.IsAuthFailure)
        {
            var hadMicrophone = Phase == DictationPhase.Recording;
            if (Phase == DictationPhase.Processing)
            {
                FinishStop(transcript);
            }
            else
            {
                Cleanup();
            }

            Phase = DictationPhase.Idle;
            Error = Texts.AuthRequired;
            if (hadMicrophone)
            {
                StopMicrophone();
            }

            return;
        }

        // A close without a code is reported as a connection error, which the branch below may
        // replace.
        if (closed.Code == null && Phase != DictationPhase.Idle)
        {
            Error = Texts.StreamConnection;
        }

        // With a final model available and no tail wait running, the drop only leaves the error
        // above; recording goes on and the final transcription supplies the text.
        if (!isFinalEnabled && !finishing)
        {
            // No final model to fall back to, and the stream already closed, so nothing can
            // deliver what the user is waiting for.
            if (wasSocketOpened && !string.IsNullOrWhiteSpace(transcript))
            {
                Error = Texts.StreamInterrupted;
                return;
            }

            // Otherwise the run ends, and the message tells a drop after connecting apart from a
            // stream that never connected.
            var wasOpened = wasSocketOpened;
            var hadMicrophone = Phase == DictationPhase.Recording;
            Cleanup();
            Phase = DictationPhase.Idle;
            Error = wasOpened ? Texts.StreamDropped : Texts.StreamAuthHint;
            if (hadMicrophone)
            {
                StopMicrophone();
            }

            return;
        }

        // Whatever was said before the drop is what the stream produced.
        if (finishing)
        {
            FinishStop(transcript);
        }
    }

    /// <summary>The user let go. The task's result is the text to put into the field.</summary>
    public Task<string> StopAsync()
    {
        // A stop outside Recording completes at once with empty text.
        if (Phase != DictationPhase.Recording)
        {
            return Task.FromResult("");
        }

        var current = run;
        Phase = DictationPhase.Processing;
        Level = 0;
        // These two errors ask the user to stop, so stopping resolves them.
        if (Error is Texts.StreamInterrupted or Texts.MicrophoneLost)
        {
            Error = null;
        }

        // Cancelling capture keeps CaptureEnded from reporting a lost microphone; the empty frame
        // is queued behind any remaining audio.
        captureWork.Cancel();
        if (isSocketOpen)
        {
            outbox?.Writer.TryWrite([]);
        }

        // A copy is taken because Cleanup clears finalSamples before the final transcription could
        // finish.
        var samples = finalSamples.ToArray();
        var truncated = isTruncated;
        // A truncated recording with streaming available falls back to the stream text; without
        // streaming, the kept first part is transcribed instead.
        var runFinal = isFinalEnabled && samples.Length > 0 && !(truncated && isStreaming);
        if (truncated)
        {
            Error = isStreaming ? Texts.TooLongStreamFallback(finalMaxDuration) : Texts.TooLongTruncated(finalMaxDuration);
        }

        StopMicrophone();

        // Continuations of the returned task do not run inline inside TrySetResult.
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        stopCompletion = completion;
        if (runFinal)
        {
            VoiceTasks.Start(cancellation => FinishWithFinalAsync(samples, truncated, current, cancellation), finalWork.Begin());
        }
        else
        {
            WaitForStreamTail(current);
        }

        return completion.Task;
    }

    private async Task FinishWithFinalAsync(short[] samples, bool truncated, int current, CancellationToken cancellation)
    {
        // TranscribeFinalAsync catches every exception, so a failure arrives here as null.
        var final = await TranscribeFinalAsync(samples, cancellation);
        if (current != run || Phase != DictationPhase.Processing || cancellation.IsCancellationRequested)
        {
            return;
        }

        // Non-empty final text replaces the streamed transcript. Empty text means nothing was said
        // and null means failure; both fall back to the stream's tail.
        if (!string.IsNullOrEmpty(final))
        {
            // A truncation warning stays visible even when the final text arrives.
            if (!truncated)
            {
                Error = null;
            }

            Transcript = final!;
            FinishStop(final!);
        }
        else
        {
            if (final == null)
            {
                hasFinalFailed = true;
            }

            WaitForStreamTail(current);
        }
    }

    /// <summary>
    /// A null result is a failed attempt; an empty one means the utterance had nothing in it.
    /// </summary>
    private async Task<string?> TranscribeFinalAsync(short[] samples, CancellationToken cancellation)
    {
        // Raw samples are wrapped as WAV at FinalSampleRate before upload.
        var audio = Pcm.Wav(samples, DictationService.FinalSampleRate);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        try
        {
            var request = service.TranscribeAsync(audio, limit.Token);
            // The request races a FinalTimeout sleep on the same linked token, and the finally
            // block cancels whichever one is still running.
            var deadline = clock.Sleep(FinalTimeout, limit.Token);
            if (await Task.WhenAny(request, deadline) != request)
            {
                VoiceTasks.Forget(request);
                return null;
            }

            return await request;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            limit.Cancel();
        }
    }

    private void WaitForStreamTail(int current)
    {
        isWaitingForTail = true;
        VoiceTasks.Start(async cancellation =>
        {
            var startedAt = clock.Now();
            await VoiceTasks.Sleep(clock, TailFirstCheck, cancellation);
            while (!cancellation.IsCancellationRequested)
            {
                if (current != run || Phase != DictationPhase.Processing)
                {
                    return;
                }

                var now = clock.Now();
                var heardText = !string.IsNullOrWhiteSpace(transcript);
                // Finishes when the socket is closed, when TailMaxWait has passed since the wait
                // began, or once text exists and TailSilence has passed since the last phrase: a
                // phrase at 100 with now at 105 finishes.
                if (!isSocketOpen || now - startedAt >= TailMaxWait || (heardText && now - lastPhraseAt >= TailSilence))
                {
                    FinishStop(transcript);
                    return;
                }

                await VoiceTasks.Sleep(clock, TailPoll, cancellation);
            }
        }, tailWork.Begin());
    }

    private void FinishStop(string text)
    {
        if (Phase != DictationPhase.Processing)
        {
            return;
        }

        // A failed final with no stream text to fall back on is reported, and the stop resolves
        // with that empty text.
        if (string.IsNullOrWhiteSpace(text) && hasFinalFailed)
        {
            Error = Texts.FinalFailed;
        }

        // Cleanup and the Idle phase happen before the result is set, so the caller sees a
        // finished model.
        var completion = stopCompletion;
        stopCompletion = null;
        Cleanup();
        Phase = DictationPhase.Idle;
        completion?.TrySetResult(text);
    }

    /// <summary>
    /// Queues the shutdown behind the previous one; the next start waits for it.
    /// </summary>
    private void StopMicrophone() => microphoneStop = StopAfterAsync(microphoneStop);

    /// <summary>
    /// Yielding lets StopMicrophone return before any shutdown work, and awaiting the previous task
    /// keeps shutdowns in order. A failing StopAsync is swallowed so the chain StartAsync awaits
    /// does not fault.
    /// </summary>
    private async Task StopAfterAsync(Task? previous)
    {
        await Task.Yield();
        if (previous != null)
        {
            await previous;
        }

        try
        {
            await microphone.StopAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Called when the chat clears or the model is torn down.</summary>
    public void Cancel()
    {
        // Bumping run makes every in-flight continuation stale.
        run++;
        var completion = stopCompletion;
        stopCompletion = null;
        var wasActive = Phase != DictationPhase.Idle;
        Cleanup();
        Phase = DictationPhase.Idle;
        Level = 0;
        // A stop still waiting lands empty rather than hanging.
        completion?.TrySetResult("");
        // The microphone is stopped only if a run was active.
        if (wasActive)
        {
            StopMicrophone();
        }
    }

    /// <summary>
    /// Cancels all four tasks, ends the pump, closes the socket and drops kept samples; Phase and
    /// stopCompletion are left to callers.
    /// </summary>
    private void Cleanup()
    {
        captureWork.Cancel();
        finalWork.Cancel();
        tailWork.Cancel();
        outbox?.Writer.TryComplete();
        outbox = null;
        socket?.Close();
        socket = null;
        socketWork.Cancel();
        isSocketOpen = false;
        isWaitingForTail = false;
        finalSamples.Clear();
        Level = 0;
    }

    /// <summary>
    /// Signed-out or a 401/403 server status counts as an auth failure.
    /// </summary>
    private static bool IsAuthFailure(Exception failure) =>
        failure is SignedOutException || failure is ApiException { Server: { Status: 401 or 403 } };

    /// <summary>
    /// Arms are checked in order, so a denied microphone is matched before the general microphone
    /// failure.
    /// </summary>
    private static string StartFailure(Exception failure) => failure switch
    {
        MicrophoneException { Failure: MicrophoneFailure.Denied } => Texts.MicrophoneDenied,
        MicrophoneException => Texts.MicrophoneUnavailable,
        SignedOutException => Texts.AuthRequired,
        _ => Texts.StartFailed,
    };

    /// <summary>
    /// StopAsync compares Error against these constants, so changing them changes which errors a
    /// stop clears.
    /// </summary>
    public static class Texts
    {
        public const string NotConfigured = "Распознавание речи не настроено";
        public const string ConfigFailed = "Не удалось загрузить конфигурацию распознавания речи";
        public const string FinalFailed = "Не удалось расшифровать запись";
        public const string StreamConnection = "Ошибка подключения к сервису распознавания речи";
        public const string AuthRequired = "Для распознавания речи войдите в аккаунт";
        public const string StreamAuthHint = "Не удалось подключить распознавание речи. Проверьте соединение и войдите в аккаунт заново";
        public const string StreamInterrupted = "Связь с распознаванием речи прервалась. Остановите запись, чтобы отправить распознанное";
        public const string StreamDropped = "Связь с распознаванием речи прервалась, распознанного текста нет. Начните запись заново";
        public const string StartFailed = "Не удалось начать запись";
        public const string MicrophoneDenied = "Нужен доступ к микрофону. Его можно разрешить в разделе «Параметры → Конфиденциальность и защита → Микрофон»";
        public const string MicrophoneUnavailable = "Микрофон недоступен";
        public const string MicrophoneLost = "Микрофон отключился. Остановите запись, чтобы отправить распознанное";

        public static string TooLongStreamFallback(double seconds) =>
            $"Запись длиннее {Duration(seconds)}: текст взят из потокового распознавания без пунктуации";

        public static string TooLongTruncated(double seconds) =>
            $"Запись длиннее {Duration(seconds)}: расшифрована только первая часть";

        /// <summary>Whole seconds below a minute and minutes above, matching the toast.</summary>
        public static string Duration(double seconds)
        {
            // Below a minute, seconds round half away from zero: 45.5 gives "46 с".
            if (seconds < 60)
            {
                return FormattableString.Invariant($"{(long)Math.Round(seconds, MidpointRounding.AwayFromZero)} с");
            }

            // Minutes round to one decimal: 90 gives 1.5, shown as "1,5 мин", while 300 gives 5,
            // shown as "5 мин".
            var minutes = Math.Round(seconds / 60 * 10, MidpointRounding.AwayFromZero) / 10;
            var text = minutes == Math.Round(minutes, MidpointRounding.AwayFromZero)
                ? ((long)minutes).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : minutes.ToString(System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
            return $"{text} мин";
        }
    }

    /// <summary>Only the test surface constructs these; the running app reads the host's config.</summary>
    public static DictationModel Demo(DictationPhase phase, IReadOnlyList<double>? levels = null, string? error = null)
    {
        // Fields are set directly, so no Changed event fires, and Level becomes the last given
        // level or 0.
        var model = new DictationModel(new InertVoice(), new ScriptedMicrophone(MicrophoneFailure.Unavailable));
        model.phase = phase;
        model.error = error;
        model.levels.AddRange(levels ?? []);
        model.level = model.levels.Count > 0 ? model.levels[^1] : 0;
        return model;
    }
}
