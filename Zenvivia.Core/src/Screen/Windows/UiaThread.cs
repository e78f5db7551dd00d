namespace Zenvivia.Core.Screen.Windows;

/// <summary>
/// The one thread UI Automation is called on: COM objects stay with the thread that made them, so every
/// call is queued here and answered in order.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class UiaThread : IDisposable
{
    private readonly System.Collections.Concurrent.BlockingCollection<Action> work = new();
    private readonly Thread thread;

    public UiaThread()
    {
        thread = new Thread(() =>
        {
            foreach (var item in work.GetConsumingEnumerable()) item();
        }) { IsBackground = true, Name = "UI Automation" };
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
    }

    /// <summary>Runs the call on the automation thread; COM errors become SystemFailure.</summary>
    public Task<T> RunAsync<T>(Func<T> call, CancellationToken cancellation = default)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var registration = cancellation.Register(() => done.TrySetCanceled(cancellation));
        work.Add(() =>
        {
            try
            {
                if (!done.Task.IsCompleted) done.TrySetResult(call());
            }
            catch (System.Runtime.InteropServices.COMException error)
            {
                done.TrySetException(SystemFailure.Failed(error.Message));
            }
            catch (Exception error)
            {
                done.TrySetException(error);
            }
            finally { registration.Dispose(); }
        });
        return done.Task;
    }

    public void Dispose() => work.CompleteAdding();
}
