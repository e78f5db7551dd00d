namespace Zenvivia.Core.Screen.Windows;

/// <summary>The top-level windows, front to back, and each monitor's work area.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsWindowSystem : IWindowSystem
{
    public Task<IReadOnlyList<SystemWindow>> WindowsAsync(CancellationToken cancellation = default) =>
        Task.Run(WindowsWindows.TopLevel, cancellation);

    public Task<IReadOnlyList<ScreenRect>> WorkAreasAsync(CancellationToken cancellation = default) =>
        Task.Run<IReadOnlyList<ScreenRect>>(() => [.. WindowsWindows.Monitors().Select(monitor => monitor.Work)], cancellation);
}
