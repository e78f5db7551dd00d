namespace Zenvivia.UI.Customization;

/// <summary>
/// Runs an async action from a synchronous caller without awaiting it.
/// Cancellation and any failure are swallowed.
/// </summary>
internal static class Detached
{
    /// <summary>
    /// The task is discarded on purpose. Guarded catches every exception, so none goes unobserved.
    /// </summary>
    public static void Run(Func<Task> action) => _ = Guarded(action);

    private static async Task Guarded(Func<Task> action)
    {
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }
}
