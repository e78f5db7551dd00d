using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvivia.Core.Screen;

/// <summary>
/// Approvals are owned here, never by a tool call: a wait either ends with an
/// answer, or resolves as expired or withdrawn.
/// </summary>
public sealed class ScreenApprovalBroker
{
    private readonly Lock gate = new();
    private readonly Dictionary<string, Pending> pending = new();
    private readonly List<string> order = [];
    private readonly Dictionary<long, Action<IReadOnlyList<ScreenApprovalRequest>>> observers = new();
    private long nextObserver;

    public IReadOnlyList<ScreenApprovalRequest> Requests()
    {
        lock (gate) return Current();
    }

    /// <summary>
    /// Fires with every change to the open set — a prompt appearing, being
    /// answered, withdrawn, or expiring — so the surface mirrors the broker
    /// rather than discovering changes on its own schedule. It fires once at
    /// subscription with what is pending then, meaning an operator who opens
    /// the surface late still sees prompts raised while it was closed.
    /// </summary>
    public IDisposable Subscribe(Action<IReadOnlyList<ScreenApprovalRequest>> observer)
    {
        long id;
        lock (gate)
        {
            id = nextObserver++;
            observers[id] = observer;
            // The first callback runs under the gate, so no change can fall between this snapshot
            // and the registration.
            observer(Current());
        }
        return new Subscription(() =>
        {
            lock (gate) observers.Remove(id);
        });
    }

    /// <summary>
    /// Returns false when the request no longer exists — already resolved,
    /// expired, or withdrawn — so a second surface answering late loses
    /// rather than corrupting the first answer (S03.PT03.SS02.AC04).
    /// </summary>
    public bool Answer(string requestId, ScreenApprovalAnswer answer) =>
        Finish(requestId, new ScreenApprovalOutcome.Answered(answer));

    internal Task<ScreenApprovalOutcome> RequestAsync(
        ScreenApprovalRequest request, DateTimeOffset? now = null)
    {
        var remaining = request.ExpiresAt - (now ?? DateTimeOffset.Now);
        // A request already past its deadline resolves as expired at once and is never stored or
        // shown to observers.
        if (remaining <= TimeSpan.Zero)
            return Task.FromResult<ScreenApprovalOutcome>(new ScreenApprovalOutcome.Expired());

        var pending = new Pending(
            request,
            new TaskCompletionSource<ScreenApprovalOutcome>(
                TaskCreationOptions.RunContinuationsAsynchronously),
            new CancellationTokenSource());
        lock (gate)
        {
            this.pending[request.Id] = pending;
            order.Add(request.Id);
            // Observers run while the gate is held, so every one of them sees each change in the
            // order it happened. A slow observer delays every other broker call.
            Publish();
        }
        _ = ExpireAsync(request.Id, remaining, pending.Expiry.Token);
        return pending.Completion.Task;
    }

    private async Task ExpireAsync(
        string requestId, TimeSpan remaining, CancellationToken cancellation)
    {
        // Capped so the delay stays within the range Task.Delay accepts.
        try { await Task.Delay(remaining < TimeSpan.FromDays(40) ? remaining : TimeSpan.FromDays(40), cancellation)
                .ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        Finish(requestId, new ScreenApprovalOutcome.Expired());
    }

    /// <summary>
    /// Called when the call stops waiting (its deadline ran out while paused,
    /// or the caller went away) so a prompt never outlives its waiter.
    /// </summary>
    public void Withdraw(string callId)
    {
        // Requests returns a copy, so Finish can remove entries during the loop. A request that
        // resolves concurrently just makes Finish return false.
        foreach (var request in Requests())
            if (request.CallId == callId) Finish(request.Id, new ScreenApprovalOutcome.Withdrawn());
    }

    /// <summary>
    /// For the request being disabled (S03.PT03.SS01.AC02): every waiting
    /// approval resolves as withdrawn. A wait that had already finished is
    /// unaffected — there is nothing left to cancel.
    /// </summary>
    public void WithdrawAll()
    {
        foreach (var request in Requests())
            Finish(request.Id, new ScreenApprovalOutcome.Withdrawn());
    }

    private bool Finish(string requestId, ScreenApprovalOutcome outcome)
    {
        Pending? pending;
        lock (gate)
        {
            // This removal is the single point that decides between answer, expiry and withdrawal.
            // Every later attempt returns false.
            if (!this.pending.Remove(requestId, out pending)) return false;
            order.Remove(requestId);
            Publish();
        }
        // Cancelled before the answer lands so the expiry wait never fires a
        // second completion against a request that has already been decided.
        pending.Expiry.Cancel();
        pending.Expiry.Dispose();
        // Only the winner of the removal reaches this line, so the result is set exactly once.
        pending.Completion.TrySetResult(outcome);
        return true;
    }

    private void Publish()
    {
        var open = Current();
        // The observers are copied so the set can change while the callbacks run.
        foreach (var observer in observers.Values.ToArray()) observer(open);
    }

    private sealed class Subscription(Action dispose) : IDisposable
    {
        /// <summary>
        /// The exchange makes Dispose idempotent. A second call finds null and does nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref dispose, null)?.Invoke();
    }

    /// <summary>
    /// Insertion order is kept, and each call builds a new list that callers may hold.
    /// </summary>
    private List<ScreenApprovalRequest> Current() =>
        [.. order.Where(pending.ContainsKey).Select(id => pending[id].Request)];

    private sealed record Pending(
        ScreenApprovalRequest Request,
        TaskCompletionSource<ScreenApprovalOutcome> Completion,
        CancellationTokenSource Expiry);
}
