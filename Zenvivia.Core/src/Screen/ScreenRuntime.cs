using System;
using System.Threading.Tasks;

namespace Zenvivia.Core.Screen;

/// <summary>
/// The parts that control the screen, wired together: the control state, the approvals, the indicator,
/// the control surface, the executor and the permission system.
/// </summary>
public sealed record ScreenRuntime(
    ScreenControl Control,
    ScreenApprovalBroker Approvals,
    IControlIndicating Indicator,
    ScreenControlSurface Surface,
    ScreenExecutor Executor,
    IPermissionSystem Permissions)
{
    /// <summary>
    /// Wires the runtime. The indicator is supplied by the platform shell, because where it is shown
    /// is the shell's.
    /// </summary>
    public static ScreenRuntime Create(
        ScreenSystems systems,
        Func<Task<ScreenPolicy>> policy,
        IScreenJournaling journal,
        Func<ScreenControl, IWindowSystem, IControlIndicating> makeIndicator,
        IUserInputMonitoring monitor,
        IStopKeyRegistering? stopKey = null,
        ScreenExecutorConfiguration? configuration = null)
    {
        // Control is made first because the indicator, the surface and the executor are all built
        // on it.
        var control = new ScreenControl();
        var approvals = new ScreenApprovalBroker();
        // The indicator must exist before the surface and the executor, since both are given it.
        var indicator = makeIndicator(control, systems.Windows);
        var surface = new ScreenControlSurface(control, indicator, monitor, stopKey, systems.Windows);
        // The executor and the runtime hold the same approval broker, so approvals given through
        // the runtime reach the executor.
        var executor = new ScreenExecutor(systems, policy, control, approvals, indicator, journal, configuration);
        return new ScreenRuntime(control, approvals, indicator, surface, executor, systems.Permissions);
    }

    /// <summary>Brings the control surface up. Control of the screen does not begin here.</summary>
    public bool Start() => Surface.Start();
}
