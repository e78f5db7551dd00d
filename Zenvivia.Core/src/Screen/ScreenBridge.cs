/*
 * Connects wire-level screen action calls to the desktop services and streams progress back to the
 * caller. PerformAsync registers each call under the shared gate and starts a background emitter
 * that drains a per-call channel into the progress callback. It also subscribes to approval and
 * control changes, whose handlers write WaitingForPerson, Paused and Running events into that
 * channel. Without installed parts, or when the chat gate refuses, a call is denied before
 * anything runs. Ending control is deferred through finishWhenIdle until the last active call
 * leaves.
 */
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Zenvivia.Core.Screen;

/// <summary>
/// Службы десктоп-слоя, которые мост получает при подключении.
/// </summary>
public sealed record ScreenBridgeParts(
    ScreenExecutor Executor,
    ScreenApprovalBroker Approvals,
    ScreenControl Control);

/// <summary>
/// Проводка десктоп-слоя в провод: выполняет вызов через @c ScreenExecutor,
/// передаёт наблюдателю подтверждения и паузы, принимает ответы и
/// завершает управление по окончании хода.
/// </summary>
public sealed class ScreenBridge : IScreenActionPerforming
{
    /// <summary>
    /// Guards parts, calls, answered, sessionChat, finishWhenIdle and isScreenLocked; calls into
    /// the executor and approval broker are made after releasing it.
    /// </summary>
    private readonly Lock gate = new();

    /// <summary>
    /// Активные вызовы: куда выпускать сообщения о ходе выполнения
    /// и последнее показанное подтверждение каждого из них.
    /// </summary>
    private readonly Dictionary<string, ActiveCall> calls = [];

    /// <summary>
    /// Подтверждения, на которые уже дан ответ.
    /// </summary>
    private readonly List<string> answered = [];

    private readonly ScreenJournalCatcher journal;
    private readonly ScreenChatGate chatGate;

    private ScreenBridgeParts? parts;

    /// <summary>
    /// Чат, начавший текущий сеанс управления.
    /// </summary>
    private string? sessionChat;

    /// <summary>
    /// Завершить управление, как только закончится последний активный вызов.
    /// </summary>
    private bool finishWhenIdle;

    /// <summary>
    /// Kept even with no parts installed, so Install can pass the current lock state to a newly
    /// installed executor.
    /// </summary>
    private bool isScreenLocked;

    public ScreenBridge(ScreenJournalCatcher journal, ScreenChatGate chatGate)
    {
        this.journal = journal;
        this.chatGate = chatGate;
    }

    /// <summary>
    /// Ставит службы и передаёт им текущее состояние блокировки экрана.
    /// </summary>
    public void Install(ScreenBridgeParts installed)
    {
        bool locked;
        lock (gate)
        {
            parts = installed;
            locked = isScreenLocked;
        }
        installed.Executor.SetScreenLocked(locked);
    }

    /// <summary>
    /// Снимает службы и забывает чат сеанса.
    /// </summary>
    public void Uninstall()
    {
        lock (gate)
        {
            parts = null;
            sessionChat = null;
        }
    }

    public async Task<ScreenActionOutcome> PerformAsync(
        ScreenActionCall call,
        Func<ScreenActionProgress, Task> progress,
        CancellationToken cancellation = default)
    {
        // Unbounded, so TryWrite from the change handlers succeeds without waiting while the gate
        // is held, until the writer is completed; only the emitter reads it.
        var pipe = Channel.CreateUnbounded<ScreenActionProgress>(new UnboundedChannelOptions { SingleReader = true });
        ScreenBridgeParts? current;
        lock (gate)
        {
            current = parts;
            // A null refusal from the chat gate means this chat may control the screen.
            if (current is not null && chatGate.Refusal(call.ChatId) is null)
            {
                sessionChat = call.ChatId;
                // A new call cancels any finish still pending from an earlier turn end.
                finishWhenIdle = false;
                // Calls whose action is screen_apps never report pause or resume.
                calls[call.Id] = new ActiveCall(pipe.Writer, call.Action != "screen_apps");
            }
            else
            {
                current = null;
            }
        }

        if (current is null)
        {
            // The refusal is asked for again; when the gate allows the chat but no parts are
            // installed it is null, and the generic message is used.
            return new ScreenActionOutcome(
                ScreenOutcome<JsonNode>.Failure(new ScreenError(
                    ScreenErrorCode.Denied,
                    chatGate.Refusal(call.ChatId) ?? "Управление программами на этом компьютере выключено. Включить его может только человек в настройках Нейроключа.",
                    null)),
                new ScreenActionReport { ApprovedBy = ScreenApprovalSource.Rule });
        }

        // Сбой доставки сообщения о ходе выполнения не прерывает сам вызов.
        var emitter = Task.Run(async () =>
        {
            await foreach (var update in pipe.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                try
                {
                    await progress(update).ConfigureAwait(false);
                }
                catch (Exception failure) when (failure is not OutOfMemoryException)
                {
                }
            }
        }, CancellationToken.None);

        ScreenOutcome<JsonNode> result;
        ScreenJournalEntry? entry;
        try
        {
            // Both subscriptions are disposed when the executor returns or throws, before the call
            // is removed in finally.
            using (current.Approvals.Subscribe(requests => ApprovalsChanged(requests, call.Id)))
            using (current.Control.Subscribe(snapshot => ControlChanged(snapshot, call.Id)))
            {
                result = await current.Executor.PerformAsync(
                    call.Id,
                    call.Action,
                    call.Arguments,
                    call.Actor,
                    call.ChatId,
                    call.TurnId,
                    call.Deadline,
                    chatGate.SkipsConfirmations(call.ChatId),
                    cancellation).ConfigureAwait(false);
            }
        }
        finally
        {
            bool finish;
            lock (gate)
            {
                // Removed first so later change notifications for this id return early; the finish
                // runs only if this was the last call and a finish was requested meanwhile.
                calls.Remove(call.Id);
                finish = calls.Count == 0 && finishWhenIdle;
                if (finish)
                    finishWhenIdle = false;
            }

            // Completing the writer ends the emitter's loop, and awaiting it means every queued
            // progress message is delivered before the outcome is returned or the deferred finish
            // runs.
            pipe.Writer.TryComplete();
            await emitter.ConfigureAwait(false);

            // Take removes the entry; with no entry the report gets an empty summary and null
            // details.
            entry = journal.Take(call.Id);
            if (finish)
                await current.Executor.FinishAsync().ConfigureAwait(false);
        }

        return new ScreenActionOutcome(result, new ScreenActionReport
        {
            Summary = entry?.Summary ?? "",
            Place = entry?.Place,
            Application = entry?.ApplicationId,
            Rung = entry?.Rung,
            ApprovedBy = entry?.ApprovedBy,
        });
    }

    private void ApprovalsChanged(IReadOnlyList<ScreenApprovalRequest> requests, string callId)
    {
        lock (gate)
        {
            if (!calls.TryGetValue(callId, out var active))
                return;

            // Announces the first unanswered request of this call; if the broker publishes the
            // same pending list twice, the id check stops a second WaitingForPerson event.
            var request = requests.FirstOrDefault(request => request.CallId == callId && !answered.Contains(request.Id));
            if (request is not null)
            {
                if (request.Id == active.Request)
                    return;
                active.Request = request.Id;
                active.Events.TryWrite(new ScreenActionProgress.WaitingForPerson(request.Id, new ScreenRequestForm(request).Wire));
                return;
            }
            // No pending request for this call, so the next one is announced.
            active.Request = null;
        }
    }

    private void ControlChanged(ControlSnapshot snapshot, string callId)
    {
        lock (gate)
        {
            // Reports only transitions: Paused after Controlling emits one Paused event, a
            // repeated Paused emits none, and Controlling after a reported pause emits Running.
            if (!calls.TryGetValue(callId, out var active) || !active.ReportsPause)
                return;

            switch (snapshot.Phase)
            {
                case ControlPhase.Controlling:
                    if (!active.IsPauseReported)
                        return;
                    active.IsPauseReported = false;
                    active.Events.TryWrite(new ScreenActionProgress.Running());
                    break;
                case ControlPhase.Paused:
                    if (active.IsPauseReported)
                        return;
                    active.IsPauseReported = true;
                    active.Events.TryWrite(new ScreenActionProgress.Paused());
                    break;
                // Any other phase clears the flag without emitting, so a later pause is reported
                // again.
                default:
                    active.IsPauseReported = false;
                    break;
            }
        }
    }

    /// <summary>
    /// Передаёт ответ человека на подтверждение.
    /// </summary>
    public void Answer(string requestId, ScreenApprovalAnswer answer)
    {
        ScreenBridgeParts? current;
        lock (gate)
        {
            current = parts;
            if (current is null)
                return;

            // Recorded before the broker is told, so a notification still listing this request
            // does not re-announce it.
            answered.Add(requestId);
            if (answered.Count > 256)
                answered.RemoveAt(0);

            // Only approval emits Running at once, for the call waiting on this request; other
            // answers emit nothing here.
            if (answer == ScreenApprovalAnswer.Approve)
            {
                var waiting = calls.Values.FirstOrDefault(call => call.Request == requestId);
                if (waiting is not null)
                {
                    waiting.Request = null;
                    waiting.Events.TryWrite(new ScreenActionProgress.Running());
                }
            }
        }
        current.Approvals.Answer(requestId, answer);
    }

    public async Task TurnEndedAsync(string chatId)
    {
        ScreenBridgeParts? current;
        lock (gate)
        {
            current = parts;
            // Only the turn end of the chat that started the session finishes control; other chats
            // are ignored.
            if (current is null || chatId != sessionChat)
                return;
            // With calls still running, the last PerformAsync to leave performs the finish.
            if (calls.Count > 0)
            {
                finishWhenIdle = true;
                return;
            }
        }
        await current.Executor.FinishAsync().ConfigureAwait(false);
    }

    public async Task FinishAsync()
    {
        ScreenBridgeParts? current;
        lock (gate)
            current = parts;
        if (current is null)
            return;

        // Pending approvals are withdrawn before checking for active calls, whether or not the
        // finish is deferred.
        current.Approvals.WithdrawAll();
        lock (gate)
        {
            if (calls.Count > 0)
            {
                finishWhenIdle = true;
                return;
            }
        }
        await current.Executor.FinishAsync().ConfigureAwait(false);
    }

    public void SetScreenLocked(bool locked)
    {
        ScreenBridgeParts? current;
        lock (gate)
        {
            isScreenLocked = locked;
            current = parts;
        }
        current?.Executor.SetScreenLocked(locked);
    }

    /// <summary>
    /// Per-call state, read and changed only under the gate: Request is the approval id last
    /// announced, and IsPauseReported tells whether a Paused event is outstanding.
    /// </summary>
    private sealed class ActiveCall(ChannelWriter<ScreenActionProgress> events, bool reportsPause)
    {
        public ChannelWriter<ScreenActionProgress> Events { get; } = events;

        public bool ReportsPause { get; } = reportsPause;

        public string? Request { get; set; }

        public bool IsPauseReported { get; set; }
    }
}
