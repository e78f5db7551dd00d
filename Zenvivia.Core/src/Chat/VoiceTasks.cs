using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvivia.Core.Chat;

internal static class VoiceTasks
{
    /// <summary>
    /// Starts deliberately fire and forget voice work after yielding to
    /// its caller. A canceled operation is the owner's normal shutdown.
    /// Every other failure belongs to the body, which must report it
    /// itself; escaping here would surface on some unrelated
    /// synchronization context.
    /// </summary>
    public static async void Start(Func<CancellationToken, Task> body, CancellationToken cancellation)
    {
        // Yielding first returns control to the caller before any of the body runs, so a body that
        // blocks at its start cannot stall the caller.
        await Task.Yield();

        try
        {
            await body(cancellation);
        }
        catch (Exception)
        {
            // by contract above
        }
    }

    /// <summary>
    /// Consumes deliberate background work without letting a late fault
    /// become an unobserved task exception. Cancellation is the normal
    /// shutdown path for the few owners that call it.
    /// </summary>
    public static async void Forget(Task task)
    {
        try
        {
            // The continuation only swallows a fault, so it need not resume on the caller's
            // context.
            await task.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // by contract above
        }
    }

    /// <summary>
    /// Waits through the owner's actual clock and treats its deliberate
    /// cancellation as a normal stop. Everything else propagates as a
    /// genuine failure.
    /// </summary>
    public static async Task Sleep(VoiceClock clock, TimeSpan duration, CancellationToken cancellation)
    {
        try
        {
            // Only cancellation ends quietly; any other clock fault still reaches whoever awaits
            // this.
            await clock.Sleep(duration, cancellation);
        }
        catch (OperationCanceledException)
        {
            // by contract above
        }
    }
}
