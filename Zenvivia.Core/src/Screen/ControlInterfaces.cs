namespace Zenvivia.Core.Screen;

/// <summary>Shows the person that the assistant controls a window: the frame, the label, the pointer trail.</summary>
public interface IControlIndicating
{
    Task PresentAsync(ControlSnapshot snapshot);
    /// <summary>The indicator's own windows, which clicks pass through.</summary>
    Task<IReadOnlySet<uint>> PassthroughWindowIdsAsync();
    Task TraceAsync(PointerTrail trail);
}

/// <summary>Watches the person's own input while control runs.</summary>
public interface IUserInputMonitoring
{
    void Start(Action<InputObservation> observe);
    void Stop();
}

/// <summary>The global stop shortcut.</summary>
public interface IStopKeyRegistering
{
    /// <summary>False when the shortcut could not be registered.</summary>
    bool Register(Action stop);
    void Unregister();
}

/// <summary>Where every screen call is written down.</summary>
public interface IScreenJournaling
{
    Task RecordAsync(ScreenJournalEntry entry);
}

/// <summary>Performs screen_* calls for the device link and takes the person's answers.</summary>
public interface IScreenActionPerforming
{
    Task<ScreenActionOutcome> PerformAsync(ScreenActionCall call, Func<ScreenActionProgress, Task> progress, CancellationToken cancellation = default);
    void Answer(string requestId, ScreenApprovalAnswer answer);
    Task TurnEndedAsync(string chatId);
    Task FinishAsync();
    void SetScreenLocked(bool locked);
}
