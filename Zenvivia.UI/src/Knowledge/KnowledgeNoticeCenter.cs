using System;
using System.Threading;
using System.Threading.Tasks;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Knowledge;

/// <summary>One notice on screen at a time: the newest replaces the oldest and each
/// notice clears itself after a delay, which starts over when a notice is replaced.</summary>
public sealed class KnowledgeNoticeCenter : Observable, IDisposable
{
    internal static readonly TimeSpan SuccessDelay = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Failures stay on screen longer than successes, seven seconds against four.
    /// </summary>
    internal static readonly TimeSpan FailureDelay = TimeSpan.FromSeconds(7);

    private readonly Func<TimeSpan, CancellationToken, Task> sleep;
    private KnowledgeNotice? current;
    private CancellationTokenSource? dismissal;
    private bool isClosed;

    internal KnowledgeNoticeCenter(Func<TimeSpan, CancellationToken, Task> sleep)
    {
        this.sleep = sleep;
        DismissCommand = new Command(Dismiss);
    }

    public KnowledgeNotice? Current
    {
        get => current;
        private set
        {
            if (!Set(ref current, value)) return;
            Raise(nameof(HasCurrent));
        }
    }
    public bool HasCurrent => current is not null;
    public Command DismissCommand { get; }

    /// <summary>Put a notice on screen; the newest replaces whatever was shown.</summary>
    internal void Post(KnowledgeNoticeKind kind, string text)
    {
        // After Dispose nothing is shown and no new timer starts.
        if (isClosed) return;

        var notice = new KnowledgeNotice(Guid.NewGuid(), kind, text);
        Current = notice;

        // Cancelling the previous timer is what restarts the delay whenever a notice is replaced.
        dismissal?.Cancel();
        dismissal = new CancellationTokenSource();
        _ = DismissLaterAsync(notice, kind is KnowledgeNoticeKind.Failure ? FailureDelay : SuccessDelay, dismissal.Token);
    }

    /// <summary>Yields once, then waits; the yield keeps a wait that has already finished
    /// from clearing the notice it belongs to before that notice is painted.</summary>
    private async Task DismissLaterAsync(KnowledgeNotice notice, TimeSpan delay, CancellationToken cancellation)
    {
        try
        {
            await Task.Yield();
            await sleep(delay, cancellation);
        }
        catch (OperationCanceledException) { return; }

        // The id check keeps an older timer from clearing a newer notice, even if its sleep ended
        // without throwing after being cancelled.
        if (!cancellation.IsCancellationRequested && !isClosed
            && current?.Id == notice.Id)
            Current = null;
    }

    /// <summary>Close the notice now and stop its clock.</summary>
    public void Dismiss()
    {
        dismissal?.Cancel();
        Current = null;
    }

    public void Dispose()
    {
        // The flag also stops a timer that is already finishing from clearing Current.
        isClosed = true;
        dismissal?.Cancel();
    }
}
