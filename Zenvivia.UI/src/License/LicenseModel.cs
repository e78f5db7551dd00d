using System;
using System.Threading;
using System.Threading.Tasks;
using Zenvivia.Core;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.License;

/// <summary>
/// Holds the server's licence status while the UI is running and applies it to the gate:
/// Valid/Expiring/Grace let work start, every other state leaves only viewing.
/// <para>
/// It also owns the periodic check: the first one happens immediately when attached, later
/// ones every few hours while all is well and every couple of minutes while the licence
/// is refusing work. Detaching stops the checks.
/// </para></summary>
public sealed class LicenseModel : Observable, IDisposable
{
    private readonly Func<DateTimeOffset> now;
    private readonly Func<TimeSpan, CancellationToken, Task> pause;

    /// <summary>
    /// Apply compares against this starting state, so the first Apply raises AccessChanged only if
    /// its status differs from NotRequired in AllowsWork.
    /// </summary>
    private LicenseStatus status = new LicenseStatus.NotRequired();
    private bool isChecking;
    private bool hasAnswer;
    /// <summary>
    /// Notices are records compared by value: a dismissed notice stays hidden only while the
    /// identical tone, title and detail come back, so a new date or state shows again.
    /// </summary>
    private LicenseNotice? dismissed;
    private LicenseRuntime? runtime;
    private LicenseGate? gate;
    private CancellationTokenSource? loop;

    /// <summary>The clock and the pause can be replaced, e.g. in tests.</summary>
    public LicenseModel(Func<DateTimeOffset>? now = null, Func<TimeSpan, CancellationToken, Task>? pause = null)
    {
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.pause = pause ?? Task.Delay;
        // The task is discarded; a click while a check is running returns at once because of the
        // isChecking guard.
        CheckCommand = new Command(() => _ = CheckNowAsync());
        DismissCommand = new Command(DismissNotice);
    }

    public LicenseStatus Status => status;

    public bool IsChecking
    {
        get => isChecking;
        private set { if (Set(ref isChecking, value)) Raise(nameof(CanCheck)); }
    }

    /// <summary>A second request would only race the one already on its way.</summary>
    public bool CanCheck => !isChecking;

    public Command CheckCommand { get; }
    public Command DismissCommand { get; }

    /// <summary>Raised when access changes: <c>true</c> once work may start, <c>false</c>
    /// once it must stop.</summary>
    public event Action<bool>? AccessChanged;

    /// <summary>Called once runtime and gate are final. A runtime that requires no licence
    /// leaves the model quiet: nothing is checked and nothing is stopped.</summary>
    public void Attach(LicenseRuntime runtime, LicenseGate gate)
    {
        // Any earlier loop is cancelled first, so only one loop ever watches.
        Detach();
        this.runtime = runtime;
        this.gate = gate;
        // Answers and dismissals belong to one runtime and start over with each attach.
        hasAnswer = false;
        dismissed = null;

        if (!runtime.IsRequired)
        {
            Apply(new LicenseStatus.NotRequired());
            return;
        }

        // The remembered status sets the gate at once, before the server has answered; an
        // Unverified one stays silent until the first answer.
        Apply(runtime.Remembered(now()));
        var stopping = new CancellationTokenSource();
        loop = stopping;
        _ = WatchAsync(runtime, stopping.Token);
    }

    /// <summary>Stops watching whatever was attached.</summary>
    public void Detach()
    {
        loop?.Cancel();
        loop = null;
        runtime = null;
        gate = null;
    }

    public void Dispose() => Detach();

    private async Task WatchAsync(LicenseRuntime watched, CancellationToken stopping)
    {
        try
        {
            // The runtime check also ends a loop whose runtime was replaced without a cancel
            // reaching it.
            while (!stopping.IsCancellationRequested && ReferenceEquals(runtime, watched))
            {
                // If a manual check is already running this returns at once, and the pause below
                // uses the status from before it.
                await CheckNowAsync();

                // the pause is shorter while the product refuses work
                await pause(Interval(status), stopping);
            }
        }
        catch (OperationCanceledException)
        { }
    }

    /// <summary>Asks the server for the current status. A request already on its way is
    /// not repeated.</summary>
    public async Task CheckNowAsync()
    {
        // Captured before the await so a Detach or re-Attach during the request can be detected
        // afterwards.
        var asked = runtime;
        if (asked is null || !asked.IsRequired || isChecking) return;

        IsChecking = true;
        LicenseStatus fresh;
        // The finally clears IsChecking even when the refresh throws, so CanCheck does not stay
        // false.
        try { fresh = await asked.RefreshAsync(now); }
        finally { IsChecking = false; }

        if (!ReferenceEquals(runtime, asked)) return; // the window closed meanwhile
        hasAnswer = true;
        Apply(fresh);
    }

    private void Apply(LicenseStatus fresh)
    {
        // Read before overwriting so AccessChanged fires only on a real change, not on every
        // check.
        var wasAllowed = status.AllowsWork;
        status = fresh;
        // The gate is set before any notification, so handlers of these events already see the new
        // gate state.
        if (gate is not null) gate.AllowsWork = fresh.AllowsWork;

        Raise(nameof(Status));
        Raise(nameof(Notice));
        Raise(nameof(HasNotice));
        Raise(nameof(Summary));

        if (wasAllowed != fresh.AllowsWork) AccessChanged?.Invoke(fresh.AllowsWork);
    }

    /// <summary>What the window shows; null while nothing needs saying, before the first
    /// answer of an unverified licence, or once the notice has been dismissed.</summary>
    public LicenseNotice? Notice
    {
        get
        {
            if (!hasAnswer && status is LicenseStatus.Unverified) return null;
            var announced = LicenseNotice.For(status, runtime?.Terms, null);
            return announced != dismissed ? announced : null;
        }
    }

    public bool HasNotice => Notice is not null;

    public void DismissNotice()
    {
        var announced = LicenseNotice.For(status, runtime?.Terms, null);
        // Only reminders can be dismissed; warnings and blockers always stay visible.
        if (announced is not { IsDismissable: true }) return;
        dismissed = announced;
        Raise(nameof(Notice));
        Raise(nameof(HasNotice));
    }

    /// <summary>What a blocked action is refused with, in the words of the notice (null
    /// while nothing is refused). Before the first answer of an unverified licence it
    /// says that a check is on the way.</summary>
    public string? Refusal
    {
        get
        {
            if (status.AllowsWork) return null;
            // Until the first answer, an Unverified status is only the remembered one, so the user
            // is told to wait rather than that the licence failed.
            if (!hasAnswer && status is LicenseStatus.Unverified)
                return "Проверяю лицензию приложения. Повторите через несколько секунд.";
            var notice = LicenseNotice.For(status, runtime?.Terms, null);
            return notice is null
                ? "Лицензия приложения не действует: доступен только просмотр данных."
                : $"{notice.Title}. {notice.Detail}";
        }
    }

    /// <summary>One settled line of what is actually valid right now.</summary>
    public string Summary => LicenseNotice.Summary(status);

    /// <summary>How soon a watching product asks again.</summary>
    internal static TimeSpan Interval(LicenseStatus status) => status switch
    {
        LicenseStatus.NotRequired or LicenseStatus.Valid => TimeSpan.FromHours(6),

        // the end of the licence or of the grace period is near
        LicenseStatus.Expiring or LicenseStatus.Grace => TimeSpan.FromHours(1),

        // a product already standing still asks again soon
        _ => TimeSpan.FromMinutes(2),
    };
}
