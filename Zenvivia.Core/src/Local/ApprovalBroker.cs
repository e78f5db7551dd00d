using System.Linq;
using System.Runtime.CompilerServices;
using Zenvivia.Core.Chat;
using static Zenvivia.Core.Chat.ValueList;

namespace Zenvivia.Core.Local;

/// <summary>
/// Маклер — слой, который не смешивает разные стороны разговора. Модель предлагает, клиент отвечает, срок проходит или движение
/// отменяется: из исходов берёт ровно один, даже когда ответ и срок проходят в одну и ту же минуту. Без такого
/// разделения пользователь мог бы успеть ответить на чужой запрос или чужой запрос погас бы из-за уже закончившегося движения.
/// Исход доходит к запросу однократно под общим замком.
/// <br/>
/// 
/// The broker is the layer that keeps the two sides of the conversation apart. The model proposes, the client answers, the deadline
/// passes or the turn is cancelled: exactly one outcome wins, even when the answer and the deadline land in the same
/// minute. Without this separation the user could answer someone else's question or lose a prompt because a turn had already ended.
/// The outcome reaches the request exactly once under a shared lock.
/// </summary>
public sealed class ApprovalBroker
{
    /// <summary>
    /// Guards pending, order and every Publish together, so a published snapshot always matches
    /// both collections at that moment.
    /// </summary>
    private readonly Lock gate = new();

    private readonly Dictionary<string, Pending> pending = new();

    /// <summary>
    /// Holds request ids in the order they were queued; the dictionary alone has no order, and
    /// every snapshot follows this list.
    /// </summary>
    private readonly List<string> order = new();

    private readonly LatestBroadcast<IReadOnlyList<ApprovalRequest>> observers = new();

    /// <summary>
    /// Запросы на согласие, которые ещё ждут решения. Порядок соблюдается: модель просила их по порядку.
    /// <br/>
    ///
    /// The approval requests still awaiting a decision, in the order the model asked for them.
    /// </summary>
    public IReadOnlyList<ApprovalRequest> Requests()
    {
        using Lock.Scope _ = gate.EnterScope();

        return Snapshot();
    }

    /// <summary>
    /// Незрелые окна очереди согласий к последней форме экрана: владелец подписывается до того, как первый запрос вообще
    /// появится, и всегда видит один набор, очередь с того же мгновения или пустую. Подписчик, который не успевает, берёт
    /// только последнюю форму и не встаёт в очередь за каждую промежуточную — спросить важнее всего, когда сообщение
    /// пришло слишком поздно, а самое старое в очереди при этом только что отвечает неактуальным.
    /// Подписка и форма берутся вместе под одним замком: запрос, добавленный между ними, до подписчика не дойдёт ни в
    /// снимке, ни в уведомлении.
    /// <br/>
    ///
    /// The approval queue as immature windows over its last shape: the owner subscribes before the first request has even appeared
    /// and always sees one set, the queue from that instant or empty. A subscriber that falls behind gets only the last shape, not a
    /// queue position behind every intermediate one — asking matters most when the message arrived too late, and the oldest prompt
    /// is the least likely to still answer. The subscription and the shape are taken together under one lock: a request added in
    /// between reaches the subscriber in neither the snapshot nor a notification.
    /// </summary>
    public IAsyncEnumerable<IReadOnlyList<ApprovalRequest>> Updates(CancellationToken cancellation = default)
    {
        using Lock.Scope _ = gate.EnterScope();

        return observers.Subscribe(Snapshot, cancellation);
    }

    /// <summary>
    /// Ответ клиента. Возвращает `false`, когда запроса уже нет: его закрыл срок, пришёл раньше, или допрос отменили.
    /// Экран ориентируется на следующее уведомление, а не на этот ответ, и не может считать случившимся то, что не случилось.
    /// <br/>
    ///
    /// The client's answer. `false` when the request is already gone: its deadline closed it, it arrived first, or the turn ended.
    /// The screen follows the next notification rather than this answer and cannot count as happened what did not.
    /// </summary>
    public bool Answer(string requestId, ApprovalAnswer answer)
    {
        return Finish(requestId, new ApprovalOutcome.Answered(answer));
    }

    /// <summary>
    /// Спросить и получить решение. Если срок запроса уже истёк, запрос в очередь не попадает и сразу возвращается исход
    /// истечения срока.
    /// <br/>
    ///
    /// Ask and wait for the decision. When the request's deadline has already passed, it is not queued and the expired outcome is
    /// returned at once.
    /// </summary>
    internal Task<ApprovalOutcome> RequestAsync(ApprovalRequest request, DateTimeOffset? now = default)
    {
        // The optional now replaces the clock for this check only; the timer below still runs in
        // real time. Example: ExpiresAt 12:00:30 with now 12:00:00 leaves 30 seconds.
        var remaining = request.ExpiresAt - (now ?? DateTimeOffset.UtcNow);
        // Zero counts as expired, so a request due exactly now is never queued and subscribers
        // never see it.
        if (remaining <= TimeSpan.Zero)
            return Task.FromResult<ApprovalOutcome>(new ApprovalOutcome.Expired());

        // Continuations run asynchronously, so the thread that completes the request, such as one
        // calling Answer, does not run the waiting turn's code itself.
        var waiter = new Pending(
            request,
            new TaskCompletionSource<ApprovalOutcome>(TaskCreationOptions.RunContinuationsAsynchronously),
            new CancellationTokenSource());

        var expiryToken = waiter.Expiry.Token;

        // Storing and publishing under one lock keeps subscribers from seeing a queue that lacks a
        // request already stored.
        using (Lock.Scope _ = gate.EnterScope())
        {
            pending[request.Id] = waiter;
            order.Add(request.Id);

            observers.Publish(Snapshot());
        }

        // Not awaited: the timer runs beside the wait, and Finish cancels its token so that a
        // request settled earlier stops it.
        _ = ExpireAsync(request.Id, remaining, expiryToken);

        return waiter.Completion.Task;
    }

    private async Task ExpireAsync(string requestId, TimeSpan remaining, CancellationToken cancellation)
    {
        try
        {
            await Task.Delay(remaining, cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation means another outcome already finished this request, so nothing is left
            // to expire.
            return;
        }

        // Returns false when an answer or a withdrawal got there first.
        Finish(requestId, new ApprovalOutcome.Expired());
    }

    internal void WithdrawCall(string callId)
    {
        // Requests() returns a snapshot taken under its own lock, so Finish can change order while
        // this loop runs. Each withdrawn request publishes its own notification.
        foreach (var request in Requests().Where(request => request.CallId == callId))
            Finish(request.Id, new ApprovalOutcome.Withdrawn());
    }

    internal void WithdrawWorkspace(string workspaceId)
    {
        foreach (var request in Requests().Where(request => request.WorkspaceId == workspaceId))
            Finish(request.Id, new ApprovalOutcome.Withdrawn());
    }

    /// <summary>
    /// Отменить всё, чего ожидает допрос: движение кончилось, и без этого ветка осталась бы ждать ответа в экран, который больше
    /// никто не показывает. Отмена идёт через обычный путь исходов.
    /// <br/>
    ///
    /// Withdraws everything the turn was waiting on: it has ended and without this a thread would still wait for an answer to a screen
    /// nobody shows. The withdrawal goes through the ordinary outcome path.
    /// </summary>
    internal void WithdrawAll()
    {
        // A request queued after this snapshot is taken is not in it and stays pending.
        foreach (var request in Requests())
            Finish(request.Id, new ApprovalOutcome.Withdrawn());
    }

    private bool Finish(string requestId, ApprovalOutcome outcome)
    {
        Pending waiter;

        using (Lock.Scope _ = gate.EnterScope())
        {
            // Итог доходит от первого: ответ, срок и отмена гонятся за этим словарём, и второй исход по уже закрытому запросу
            // возвращает `false`, не отменяя итог.
            // The first outcome wins: answer, deadline and withdrawal race for this dictionary, and the second outcome for an
            // already-closed request returns `false` without undoing it.
            if (!pending.Remove(requestId, out waiter!))
                return false;

            order.Remove(requestId);
            observers.Publish(Snapshot());
        }

        // Done outside the lock: Cancel runs registered callbacks synchronously, so none of them
        // run while gate is held.
        waiter.Expiry.Cancel();
        waiter.Expiry.Dispose();
        // Only the call that removed the entry reaches this line, so each request is completed
        // once.
        waiter.Completion.TrySetResult(outcome);

        return true;
    }

    private ValueList<ApprovalRequest> Snapshot()
    {
        // Reads pending and order without locking, so callers hold gate. Ids are mapped through
        // pending, which keeps the requests in queue order.
        return From(order.Where(pending.ContainsKey).Select(id => pending[id].Request));
    }

    /// <summary>
    /// One queued request with its completion and the source that stops its expiry timer.
    /// </summary>
    private sealed record Pending(
        ApprovalRequest Request,
        TaskCompletionSource<ApprovalOutcome> Completion,
        CancellationTokenSource Expiry);
}
