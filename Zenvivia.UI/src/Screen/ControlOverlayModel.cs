using Zenvivia.Core.Screen;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Screen;

/// <summary>The Label shown while the window is being controlled.</summary>
public sealed class ControlOverlayModel : Observable
{
    public const string Paused = "Пауза: управление у вас";

    public const string PausedByDesktopSwitch =
        "Пауза: вы ушли на другой рабочий стол";

    public ControlOverlayModel(ControlSnapshot? snapshot = null,
        Action? onStop = null, Action? onResume = null)
    {
        // A default snapshot keeps the getters from reading a null snapshot when none is passed.
        this.snapshot = snapshot ?? new ControlSnapshot();
        OnStop = onStop ?? (() => { });
        OnResume = onResume ?? (() => { });
        // The lambdas read OnStop and OnResume at click time, so handlers assigned after
        // construction still run.
        StopCommand = new Command(() => OnStop());
        ResumeCommand = new Command(() => OnResume());
    }

    /// <summary>The leader stops the session.</summary>
    public Action OnStop { get; set; }

    /// <summary>The leader gives the window back.</summary>
    public Action OnResume { get; set; }

    /// <summary>The StopButton command.</summary>
    public Command StopCommand { get; }

    /// <summary>The ResumeButton command.</summary>
    public Command ResumeCommand { get; }

    private ControlSnapshot snapshot;

    /// <summary>What is happening right now.</summary>
    public ControlSnapshot Snapshot
    {
        get => snapshot;
        set
        {
            // The dependent properties are computed from Snapshot, so each is raised here.
            // Otherwise the label, the dot and the frame colour would keep the old state.
            if (!Set(ref snapshot, value)) return;
            Raise(nameof(IsPaused));
            Raise(nameof(IsWorking));
            Raise(nameof(Title));
            Raise(nameof(AccessibleName));
        }
    }

    /// <summary>The work is paused.</summary>
    public bool IsPaused => Snapshot.Phase == ControlPhase.Paused;

    /// <summary>The work is going on.</summary>
    public bool IsWorking => !IsPaused;

    /// <summary>What the Label says.</summary>
    public string Title
    {
        get
        {
            // Pause is checked before waiting, so a paused snapshot never shows the confirmation
            // text.
            if (IsPaused)
            {
                return Snapshot.PauseCause == InterventionKind.DesktopSwitch
                    ? PausedByDesktopSwitch
                    : Paused;
            }

            if (Snapshot.IsWaitingForPerson)
            {
                return "Ждёт вашего подтверждения";
            }

            // An empty activity falls back to the generic text.
            return Snapshot.Activity.Length > 0
                ? Snapshot.Activity
                : "Нейроключ работает с окном";
        }
    }

    /// <summary>What a reader hears.</summary>
    public string AccessibleName =>
        "Нейроключ управляет окном программы " + Snapshot.Target?.ApplicationName;
}
