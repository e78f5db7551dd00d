namespace Zenvivia.Core.Local;

/// <summary>Carries out one <c>screen_*</c> call that arrived over the device link.</summary>
public interface IScreenActionPerformer
{
    Task<ScreenActionOutcome> PerformAsync(
        ScreenActionCall call, Func<ScreenActionProgress, Task> progress, CancellationToken cancellation);
}
