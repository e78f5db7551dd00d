/*
 * Runs a hands-free voice conversation: it loads the voice configuration, starts the speech player
 * and the microphone, detects spoken utterances from microphone levels, sends them for
 * transcription and a reply, and voices the reply. Microphone chunks pass through Process and
 * Heard, which advance an audio clock, buffer PCM and decide when an utterance starts or ends.
 * FinishUtterance hands the samples to RecognizeAsync and then to AnswerAsync. Text to be voiced
 * goes through Speak into speechJobs, which a single RunSpeechAsync worker drains into the player,
 * and PlayerLevel and PlayerDrained report playback back. The epoch and speechWorkerId counters
 * let async work that resumes after Interrupt or Stop see that it is stale.
 */
namespace Zenvivia.Core.Chat;

public sealed partial class VoiceModeModel {
    /// <summary>
    /// User-facing messages that Fail stores in Error.
    /// </summary>
    public static class Texts {
        public const string NotConfigured = "Голосовой режим не настроен";
        public const string MicrophoneDenied = "Нужен доступ к микрофону";
        public const string StartFailed = "Не удалось запустить голосовой режим";
        public const string HistoryFailed = "Не удалось создать историю голосового разговора";
        public const string LocalTurnFailed = "Не удалось сохранить ответ в истории чата";
        public const string RecognitionFailed = "Не удалось распознать речь";
        public const string ReplyFailed = "Ассистент не ответил";
        public const string SpeechFailed = "Не удалось озвучить ответ";
        public const string MicrophoneLost = "Микрофон отключился";
    }

    /// <summary>
    /// Level thresholds are compared with the smoothed 0–1 value given to Heard. Durations are
    /// compared with differences of audioTime. UtteranceRate is both the downsampler's target rate
    /// and the WAV rate used for transcription.
    /// </summary>
    internal static class Tuning {
        public const double SpeechStartLevel = 0.075;
        public const double SpeechEndLevel = 0.045;
        public const double Silence = 0.9;
        public const double MinSpeech = 0.35;
        public const double MaxSpeech = 30;
        public const double BargeInLevel = 0.16;
        public const double BargeIn = 0.32;
        public const double LevelWindow = 0.02;
        public const double LevelSmoothing = 0.35;
        public const int UtteranceRate = 16_000;
        public const double Preroll = 0.5;
        public const double EchoGuard = 0.4;
    }

    private readonly IVoiceModeService service;
    private readonly IMicrophoneCapture microphone;
    private readonly ISpeechPlayer player;
    private readonly Action onChatsChanged;
    public event Action? Changed;
    public VoicePhase Phase { get => phase; private set => Set(ref phase, value); }
    public double Level { get => level; private set => Set(ref level, value); }
    public string Transcript { get => transcript; private set => Set(ref transcript, value); }
    public string Reply { get => reply; private set => Set(ref reply, value); }
    public string? Error { get => error; private set => Set(ref error, value); }
    public bool IsRefused { get => isRefused; private set => Set(ref isRefused, value); }
    public string ModelName { get => modelName; private set => Set(ref modelName, value); }
    public bool IsMicrophoneEnabled { get => isMicrophoneEnabled; private set => Set(ref isMicrophoneEnabled, value); }
    public bool IsVoicing { get => isVoicing; private set => Set(ref isVoicing, value); }
    /// <summary>
    /// Changed fires only on a real change. For doubles this is exact equality, so Heard and
    /// PlayerLevel add their own 0.01 threshold to avoid flooding listeners.
    /// </summary>
    private void Set<T>(ref T field, T value) {
        if (EqualityComparer<T>.Default.Equals(field, value)) {
            return;
        }

        field = value;
        Changed?.Invoke();
    }

    public VoiceModeModel(IVoiceModeService service, IMicrophoneCapture microphone, ISpeechPlayer player, Action? onChatsChanged = null) {
        this.service = service;
        this.microphone = microphone;
        this.player = player;
        // A no-op default lets the rest of the class call onChatsChanged without null checks.
        this.onChatsChanged = onChatsChanged ?? (() => { });
    }

    /// <summary>
    /// Runs once per instance. hasStarted is never reset, so calling Start again after Stop does
    /// nothing.
    /// </summary>
    public void Start() {
        if (hasStarted) {
            return;
        }

        hasStarted = true;
        isAlive = true;
        Phase = VoicePhase.Connecting;
        VoiceTasks.Start(OpenAsync, startWork.Begin());
    }

    /// <summary>
    /// Stop can run during any await, so isAlive is checked again after each await before state is
    /// touched.
    /// </summary>
    private async Task OpenAsync(CancellationToken cancellation) {
        try {
            VoiceModeConfig config = await service.ConfigAsync(cancellation);
            if (!isAlive) {
                return;
            }

            if (!config.IsEnabled) {
                Fail(Texts.NotConfigured);
                return;
            }

            ModelName = config.Model;
            about = config.About;
            player.Start(PlayerLevel, PlayerDrained);
            IAsyncEnumerable<AudioChunk> chunks = await microphone.StartAsync();
            if (!isAlive) {
                // A microphone that finished starting after Stop is stopped here, because Stop's
                // own StopAsync may have run too early.
                VoiceTasks.Forget(microphone.StopAsync());
                return;
            }

            // Capture begins before the session checks below. If history fails, the loop keeps
            // running, but Heard ignores input while Phase is Error.
            VoiceTasks.Start(token => ListenAsync(chunks, token), microphoneWork.Begin());

            if (config.IsSessionBroken) {
                Fail(Texts.HistoryFailed);
                return;
            }

            if (config.Session is VoiceSession remote) {
                try {
                    await service.StartSessionAsync(remote, cancellation);
                }
                catch (Exception) {
                    if (isAlive) {
                        Fail(Texts.HistoryFailed);
                    }

                    return;
                }

                if (!isAlive) {
                    return;
                }

                // session is set only after the remote start succeeded. Stop and
                // PersistLocalTurnAsync rely on it being null otherwise.
                session = remote;
                onChatsChanged();
            }

            // Both phrases are queued as Fresh Say jobs. needsFreshContext is raised again before
            // the greeting, so the greeting's speech context does not include the activation
            // phrase.
            Reply = "Голосовой режим Нейроключа активирован.";
            Speak("Голосовой режим Нейроключа активирован.");
            history.Clear();
            history.Add(new VoiceMessage(VoiceRole.Assistant, config.Greeting));
            Reply = config.Greeting;
            needsFreshContext = true;
            Speak(config.Greeting);
            // These Cache jobs sit behind the two Say jobs, so their clips are prepared after the
            // greeting is voiced. Later acknowledgements can then play without a service call.
            speechJobs.Add(new SpeechJob.Cache("Будет сделано."));
            speechJobs.Add(new SpeechJob.Cache("Сейчас расскажу."));
            PumpSpeech();
        }
        catch (Exception failure) {
            if (!isAlive) {
                return;
            }

            // Only a denied microphone gets its own message; every other startup failure maps to
            // StartFailed.
            Fail(failure is MicrophoneException microphoneFailure && microphoneFailure.Failure == MicrophoneFailure.Denied
                ? Texts.MicrophoneDenied
                : Texts.StartFailed);
        }
    }

    /// <summary>
    /// Raising epoch and speechWorkerId makes every in-flight continuation bail out. Cancelling the
    /// four work slots stops their awaits.
    /// </summary>
    public void Stop() {
        if (!isAlive) {
            return;
        }

        isAlive = false;
        epoch++;
        speechWorkerId++;
        startWork.Cancel();
        microphoneWork.Cancel();
        replyWork.Cancel();
        speechWorker.Cancel();
        speechJobs.Clear();
        pendingSpeech = 0;
        cachedClips.Clear();
        player.ShutDown();
        VoiceTasks.Forget(microphone.StopAsync());
        Phase = VoicePhase.Idle;
        Level = 0;
        IsVoicing = false;
        if (session is not null) {
            onChatsChanged();
        }
    }

    /// <summary>
    /// Moving to a non-error phase clears Error, unless a refusal is active; its detail stays until
    /// ClearRefusal.
    /// </summary>
    private void SetPhase(VoicePhase next) {
        if (next != VoicePhase.Error && !isRefused) {
            Error = null;
        }

        Phase = next;
    }

    /// <summary>
    /// A refusal message is never overwritten by an ordinary failure.
    /// </summary>
    private void Fail(string message) {
        if (!isRefused) {
            Error = message;
        }

        Phase = VoicePhase.Error;
    }

    /// <summary>
    /// Refusal is sticky: RestingPhase stays Error while refused, and only Send clears it through
    /// ClearRefusal.
    /// </summary>
    private void Refuse(string detail) {
        IsRefused = true;
        Error = detail;
        Phase = VoicePhase.Error;
    }

    private void ClearRefusal() {
        if (!isRefused) {
            return;
        }

        IsRefused = false;
        Error = null;
    }

    private VoicePhase RestingPhase => isRefused ? VoicePhase.Error : VoicePhase.Listening;

    /// <summary>
    /// Speaking while any Say job is unfinished or audio is still playing; otherwise the resting
    /// phase.
    /// </summary>
    private void SettlePhase() {
        if (!isAlive) {
            return;
        }

        SetPhase(pendingSpeech > 0 || player.IsPlaying ? VoicePhase.Speaking : RestingPhase);
    }

    /// <summary>
    /// Called after each Say job. While a reply is still being produced (isReplyDone false), the
    /// phase stays Thinking instead of falling back to Listening.
    /// </summary>
    private void SettleIfSilent() {
        if (!isAlive || pendingSpeech != 0 || player.IsPlaying) {
            return;
        }

        if (!isReplyDone) {
            SetPhase(VoicePhase.Thinking);
            return;
        }

        SettlePhase();
    }

    /// <summary>
    /// turn is the epoch captured when work began; Interrupt and Stop raise epoch, which makes
    /// older work stale.
    /// </summary>
    private bool IsCurrent(int turn) => isAlive && turn == epoch;

    /// <summary>
    /// Any exception, or the end of the stream while still alive and not cancelled, is reported as
    /// a lost microphone.
    /// </summary>
    private async Task ListenAsync(IAsyncEnumerable<AudioChunk> chunks, CancellationToken cancellation) {
        try {
            await foreach (AudioChunk chunk in chunks.WithCancellation(cancellation)) {
                Process(chunk);
            }
        }
        catch (Exception) { }

        if (!isAlive || cancellation.IsCancellationRequested) {
            return;
        }

        Fail(Texts.MicrophoneLost);
    }

    private void Process(AudioChunk chunk) {
        if (!isAlive || !isMicrophoneEnabled) {
            return;
        }

        // On a player that is not echo-free, input is ignored while it plays and until deafUntil.
        // The clock still advances by the chunk duration, and the detection state is reset so
        // playback is never measured as speech.
        if (!player.IsEchoFree && (player.IsPlaying || audioTime < deafUntil)) {
            audioTime += chunk.Duration;
            smoothed = 0;
            preroll.Clear();
            meter.Reset();
            return;
        }

        // Samples go into the active utterance or into a rolling preroll. The preroll is capped at
        // 16000 × 0.5 = 8000 samples, so speech just before the start threshold is kept.
        short[] pcm = downsampler.Push(chunk);
        if (utterance is not null) {
            utterance.AddRange(pcm);
        }
        else {
            preroll.AddRange(pcm);
            const int max = (int) (Tuning.UtteranceRate * Tuning.Preroll);
            if (preroll.Count > max) {
                preroll.RemoveRange(0, preroll.Count - max);
            }
        }

        // Exponential smoothing with step = 1 − 0.65^(0.02 × 60) = 1 − 0.65^1.2 ≈ 0.40, so each
        // 0.02 window moves smoothed about 40% toward the new reading. It is then scaled by 6 and
        // capped at 1, so smoothed 0.02 becomes a heard value of 0.12.
        double step = 1 - Math.Pow(1 - Tuning.LevelSmoothing, Tuning.LevelWindow * 60);
        foreach (double sample in meter.Push(chunk)) {
            audioTime += Tuning.LevelWindow;
            smoothed += (sample - smoothed) * step;
            Heard(Math.Min(1, smoothed * 6));
        }
    }

    private void Heard(double heard) {
        // The displayed Level follows the microphone only while listening with silent playback;
        // PlayerLevel drives it otherwise.
        if (phase == VoicePhase.Listening && !player.IsPlaying && Math.Abs(level - heard) >= 0.01) {
            Level = heard;
        }

        double time = audioTime;
        // Barge-in applies only with an echo-free player. heard must stay at or above 0.16 for
        // 0.32 of audio time; for example, loud from t=10.00 interrupts at t≥10.32, and any dip
        // restarts the count.
        if (phase == VoicePhase.Speaking) {
            if (!player.IsEchoFree) {
                return;
            }

            if (heard >= Tuning.BargeInLevel) {
                double loud = loudSince ?? time;
                loudSince = loud;
                if (time - loud >= Tuning.BargeIn) {
                    loudSince = null;
                    Interrupt();
                }
            }
            else {
                loudSince = null;
            }
            return;
        }

        if (phase != VoicePhase.Listening) {
            return;
        }

        // Crossing 0.075 starts an utterance. The preroll list itself becomes the utterance, and a
        // new empty preroll replaces it.
        if (utterance is null) {
            if (heard >= Tuning.SpeechStartLevel) {
                speechStartedAt = time;
                silenceSince = null;
                utterance = preroll;
                preroll = [];
            }
            return;
        }

        // A continuous utterance is cut at 30 seconds of audio time, measured from the threshold
        // crossing.
        if (time - (speechStartedAt ?? time) >= Tuning.MaxSpeech) {
            FinishUtterance();
            return;
        }

        // The end threshold (0.045) is lower than the start threshold, which gives hysteresis.
        // Only 0.9 of unbroken quiet ends the utterance; any louder window resets silenceSince.
        if (heard <= Tuning.SpeechEndLevel) {
            double quiet = silenceSince ?? time;
            silenceSince = quiet;
            if (time - quiet >= Tuning.Silence) {
                FinishUtterance();
            }
        }
        else {
            silenceSince = null;
        }
    }

    private void DiscardUtterance() {
        utterance = null;
        speechStartedAt = null;
        silenceSince = null;
    }

    /// <summary>
    /// The buffer is copied before DiscardUtterance drops it. An empty capture, or one shorter than
    /// MinSpeech since its start, returns to Listening without a request.
    /// </summary>
    private void FinishUtterance() {
        short[] samples = (utterance ?? []).ToArray();
        double? started = speechStartedAt;
        DiscardUtterance();
        if (samples.Length == 0 || (started is { } at && audioTime - at < Tuning.MinSpeech)) {
            SetPhase(VoicePhase.Listening);
            return;
        }

        SetPhase(VoicePhase.Thinking);
        Level = 0;
        // The epoch is captured now so that RecognizeAsync and AnswerAsync can detect an Interrupt
        // or Stop that happens later.
        int turn = epoch;
        VoiceTasks.Start(cancellation => RecognizeAsync(samples, turn, cancellation), replyWork.Begin());
    }

    /// <summary>
    /// Wraps the 16 kHz samples as WAV for transcription. Cancellation or a stale turn is ignored,
    /// a credit refusal becomes Refuse, an empty transcript returns to Listening, and any other
    /// text goes on to AnswerAsync.
    /// </summary>
    private async Task RecognizeAsync(short[] samples, int turn, CancellationToken cancellation) {
        string said;
        try {
            said = await service.TranscribeAsync(Pcm.Wav(samples, Tuning.UtteranceRate), cancellation);
        }
        catch (Exception failure) {
            if (!IsCurrent(turn) || failure is OperationCanceledException) {
                return;
            }

            if (VoiceFailures.CreditRefusal(failure) is { } detail) {
                Refuse(detail);
                return;
            }

            Fail(Texts.RecognitionFailed);
            return;
        }

        if (!IsCurrent(turn)) {
            return;
        }

        if (said.Length == 0) {
            SetPhase(VoicePhase.Listening);
            return;
        }

        await AnswerAsync(said, turn, cancellation);
    }

    /// <summary>
    /// Turning the microphone off resets detection and drops any partial utterance. Level is kept
    /// while voicing because PlayerLevel owns it then.
    /// </summary>
    public void ToggleMicrophone() {
        IsMicrophoneEnabled = !isMicrophoneEnabled;
        if (isMicrophoneEnabled) {
            return;
        }

        if (!isVoicing) {
            Level = 0;
        }

        smoothed = 0;
        loudSince = null;
        preroll.Clear();
        meter.Reset();
        DiscardUtterance();
    }

    /// <summary>
    /// Typed input. It is ignored when blank, stopped or still connecting; otherwise it preempts
    /// the current reply and speech and clears a refusal.
    /// </summary>
    public void Send(string text) {
        string clean = text.Trim();
        if (clean.Length == 0 || !isAlive || phase == VoicePhase.Connecting) {
            return;
        }

        Interrupt();
        DiscardUtterance();
        ClearRefusal();
        SetPhase(VoicePhase.Thinking);
        int turn = epoch;
        VoiceTasks.Start(cancellation => AnswerAsync(clean, turn, cancellation), replyWork.Begin());
    }

    /// <summary>
    /// Raising epoch invalidates reply tasks. Setting isReplyDone to true keeps PlayerDrained and
    /// SettleIfSilent from holding Thinking for a reply that was abandoned.
    /// </summary>
    private void Interrupt() {
        epoch++;
        replyWork.Cancel();
        isReplyDone = true;
        AbortSpeech();
        IsVoicing = false;
        SetPhase(RestingPhase);
    }

    /// <summary>
    /// Without a session, the fallback text is returned unsaved. Otherwise the turn is saved under
    /// a new GUID, and a null result tells the caller the turn is stale or failed. isReplyDone
    /// stays false during the save, so a drained player shows Thinking.
    /// </summary>
    private async Task<string?> PersistLocalTurnAsync(string said, VoiceLocalEvent localEvent, string fallback, int turn, CancellationToken cancellation) {
        VoiceSession? current = session;
        if (current is null) {
            return fallback;
        }

        isReplyDone = false;
        try {
            string reply = await service.SaveLocalTurnAsync(current, Guid.NewGuid().ToString(), said, localEvent, cancellation);
            if (!IsCurrent(turn)) {
                return null;
            }

            isReplyDone = true;
            onChatsChanged();
            return reply;
        }
        catch (Exception failure) {
            if (IsCurrent(turn) && failure is not OperationCanceledException) {
                isReplyDone = true;
                Fail(Texts.LocalTurnFailed);
            }

            return null;
        }
    }

    /// <summary>
    /// pendingSpeech counts Say jobs that are queued but not finished. The first Say after a reset
    /// carries Fresh and consumes needsFreshContext.
    /// </summary>
    private void Speak(string text) {
        string phrase = VoiceSentences.CleanForSpeech(text);
        if (!isAlive || phrase.Length == 0) {
            return;
        }

        pendingSpeech++;
        speechJobs.Add(new SpeechJob.Say(phrase, needsFreshContext));
        needsFreshContext = false;
        PumpSpeech();
    }

    /// <summary>
    /// A cached clip goes straight to the player, bypassing the queue and pendingSpeech; uncached
    /// phrases fall back to a normal Speak.
    /// </summary>
    private void SpeakAcknowledgement(string phrase) {
        if (cachedClips.TryGetValue(phrase, out SpeechClip? cached)) {
            player.Enqueue(cached);
            return;
        }

        Speak(phrase);
    }

    /// <summary>
    /// On a cache miss, the clip is fetched, cached and played. Any failure on a current turn falls
    /// back to the queued Speak path.
    /// </summary>
    private async Task SpeakConfirmationAsync(string phrase, int turn, CancellationToken cancellation) {
        if (cachedClips.TryGetValue(phrase, out SpeechClip? cached)) {
            SetPhase(VoicePhase.Speaking);
            player.Enqueue(cached);
            return;
        }

        try {
            VoiceSpeech speech = await service.SpeechAsync(phrase, "", [], cancellation);
            if (!IsCurrent(turn)) {
                return;
            }

            SpeechClip? priority = await player.PrepareAsync(speech.Audio);
            if (priority is null || !IsCurrent(turn)) {
                return;
            }

            cachedClips[phrase] = priority;
            SetPhase(VoicePhase.Speaking);
            player.Enqueue(priority);
        }
        catch (Exception) {
            if (IsCurrent(turn)) {
                Speak(phrase);
            }
        }
    }

    /// <summary>
    /// At most one worker runs at a time. The new id lets earlier, superseded workers recognise
    /// themselves and stop.
    /// </summary>
    private void PumpSpeech() {
        if (!isAlive || speechWorker.IsRunning || speechJobs.Count == 0) {
            return;
        }

        speechWorkerId++;
        int id = speechWorkerId;
        VoiceTasks.Start(cancellation => RunSpeechAsync(id, cancellation), speechWorker.Begin());
    }

    private async Task RunSpeechAsync(int id, CancellationToken cancellation) {
        while (id == speechWorkerId && isAlive && speechJobs.Count > 0) {
            SpeechJob job = speechJobs[0];
            speechJobs.RemoveAt(0);
            switch (job) {
                // Cache jobs only fill cachedClips; their failures are ignored and do not touch
                // pendingSpeech.
                case SpeechJob.Cache cache:
                    try {
                        VoiceSpeech speech = await service.SpeechAsync(cache.Phrase, "", [], cancellation);
                        if (id != speechWorkerId || !isAlive) {
                            continue;
                        }

                        SpeechClip? clip = await player.PrepareAsync(speech.Audio);
                        if (clip is null || id != speechWorkerId || !isAlive) {
                            continue;
                        }

                        cachedClips[cache.Phrase] = clip;
                    }
                    catch (Exception) { }

                    break;
                case SpeechJob.Say say:
                    // A Fresh job starts a new context, dropping earlier text and request ids.
                    if (say.Fresh) {
                        spokenText = "";
                        requestIds = [];
                    }

                    // The context is the last 500 characters spoken before this phrase. spokenText
                    // keeps the last 1000 including it, and the last three request ids are sent
                    // along.
                    string context = VoiceSentences.Suffix(spokenText, 500);
                    spokenText = VoiceSentences.Suffix(TextRules.TrimSpaces(spokenText + " " + say.Text), 1000);
                    try {
                        VoiceSpeech speech = await service.SpeechAsync(say.Text, context, [.. requestIds.TakeLast(3)], cancellation);
                        if (id != speechWorkerId || !isAlive) {
                            return;
                        }

                        if (speech.RequestId is { } requestId) {
                            requestIds = [.. requestIds.Append(requestId).TakeLast(3)];
                        }

                        SpeechClip? clip = await player.PrepareAsync(speech.Audio);
                        if (id != speechWorkerId || !isAlive) {
                            return;
                        }

                        // A null clip is skipped, but the job still counts down below.
                        if (clip is not null) {
                            SetPhase(VoicePhase.Speaking);
                            player.Enqueue(clip);
                        }
                    }
                    catch (Exception failure) {
                        // A superseded worker returns without decrementing, because AbortSpeech
                        // has already zeroed pendingSpeech.
                        if (id != speechWorkerId || !isAlive || failure is OperationCanceledException) {
                            return;
                        }

                        if (VoiceFailures.CreditRefusal(failure) is { } detail) {
                            Refuse(detail);
                        }
                        else {
                            Fail(Texts.SpeechFailed);
                        }
                    }

                    // Math.Max keeps the counter at zero or above.
                    pendingSpeech = Math.Max(0, pendingSpeech - 1);
                    SettleIfSilent();
                    break;
            }
        }

        // Only the current worker may finish the work slot, so a stale one cannot mark a newer
        // worker as done.
        if (id == speechWorkerId) {
            speechWorker.Finish();
        }
    }

    /// <summary>
    /// Only Say jobs are dropped. Pending Cache jobs survive, and PumpSpeech restarts a worker for
    /// them. The next spoken phrase starts a fresh context.
    /// </summary>
    private void AbortSpeech() {
        speechWorkerId++;
        speechWorker.Cancel();
        speechJobs.RemoveAll(job => job is SpeechJob.Say);
        pendingSpeech = 0;
        needsFreshContext = true;
        player.Clear();
        PumpSpeech();
    }

    /// <summary>
    /// Playback loudness drives Level while speaking or playing; IsVoicing marks that the player
    /// owns it.
    /// </summary>
    private void PlayerLevel(double heard) {
        if (!isAlive || (phase != VoicePhase.Speaking && !player.IsPlaying)) {
            return;
        }

        if (!isVoicing || Math.Abs(level - heard) >= 0.01) {
            Level = heard;
            IsVoicing = true;
        }
    }

    /// <summary>
    /// After a reply, listening resumes only once the reply is complete and no Say job remains. A
    /// player that is not echo-free also deafens the microphone for 0.4 of audio time to ignore
    /// room echo.
    /// </summary>
    private void PlayerDrained() {
        if (!isAlive) {
            return;
        }

        if (isVoicing) {
            IsVoicing = false;
            Level = 0;
        }

        if (!isReplyDone) {
            SetPhase(VoicePhase.Thinking);
            return;
        }

        if (pendingSpeech > 0) {
            return;
        }

        if (!player.IsEchoFree) {
            deafUntil = audioTime + Tuning.EchoGuard;
        }

        SetPhase(RestingPhase);
    }

    /// <summary>
    /// Builds a model with a fixed visible state for previews. It is never started, so none of its
    /// services are contacted.
    /// </summary>
    public static VoiceModeModel Demo(VoicePhase phase, double level = 0, string? error = null, bool isRefused = false, bool isMicrophoneEnabled = true) =>
        new(new InertVoice(), new ScriptedMicrophone(MicrophoneFailure.Unavailable), new ScriptedSpeechPlayer()) { phase = phase, level = level, error = error, isRefused = isRefused, isMicrophoneEnabled = isMicrophoneEnabled };

    private VoicePhase phase;
    private double level;
    private string transcript = "";
    private string reply = "";
    private string? error;
    private bool isRefused;
    private string modelName = "";
    private bool isMicrophoneEnabled = true;
    private bool isVoicing;
    private bool hasStarted;
    private bool isAlive;
    /// <summary>
    /// Turn counter compared by IsCurrent; raised by Interrupt and Stop.
    /// </summary>
    private int epoch;
    private VoiceSession? session;
    private double smoothed;
    /// <summary>
    /// Audio clock advanced by Process; all barge-in, utterance and echo-guard timings are measured
    /// on it.
    /// </summary>
    private double audioTime;
    private List<short>? utterance;
    private double? speechStartedAt;
    private double? silenceSince;
    private double? loudSince;
    private double deafUntil;
    /// <summary>
    /// Number of unfinished Say jobs; SettlePhase treats any value above zero as Speaking.
    /// </summary>
    private int pendingSpeech;
    private int speechWorkerId;
    private string about = "";
    private readonly List<VoiceMessage> history = [];
    /// <summary>
    /// False while a reply or saved turn is still pending, so a drained player shows Thinking
    /// instead of Listening.
    /// </summary>
    private bool isReplyDone = true;
    private readonly LevelMeter meter = new(Tuning.LevelWindow);
    private readonly PcmDownsampler downsampler = new(Tuning.UtteranceRate);
    private List<short> preroll = [];
    private readonly List<SpeechJob> speechJobs = [];
    private bool needsFreshContext = true;
    private string spokenText = "";
    private List<string> requestIds = [];
    private readonly Dictionary<string, SpeechClip> cachedClips = new(StringComparer.Ordinal);
    private readonly VoiceWork startWork = new();
    private readonly VoiceWork microphoneWork = new();
    private readonly VoiceWork replyWork = new();
    private readonly VoiceWork speechWorker = new();

    /// <summary>
    /// Say voices text through the player; Cache only prepares a clip for cachedClips.
    /// </summary>
    private abstract record SpeechJob {
        public sealed record Say(string Text, bool Fresh) : SpeechJob;

        public sealed record Cache(string Phrase) : SpeechJob;
    }
}
