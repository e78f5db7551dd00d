using System.Collections.ObjectModel;
using Zenvivia.UI.App;
using Zenvivia.UI.Design;
using Zenvivia.UI.Shell;

namespace Zenvivia.UI.Settings;

/// <summary>The settings view (FR-A1-4): what is running, and the appearance the next session opens
/// with. Reached from the title bar and opens in a floating window of its own — the session behind
/// it stays in view, which is what makes the appearance control worth having.</summary>
/// <remarks>The window seeds one of these from the settings document, hands it to the view, and
/// forwards every choice back to <see cref="AppSettings"/> by the same path every other settings
/// entry takes. That keeps this model free of storage and platform concerns, and keeps a single
/// writer for the document.</remarks>
public sealed class SettingsViewModel : Observable
{
    private readonly Action<AppearanceChoice> onAppearance;
    private readonly ILaunchAtLogin? launchAtLogin;
    private bool launchesAtLogin;
    private string? launchNotice;

    /// <param name="onAppearance">Called with each selection; the window applies it and records it
    /// in the settings document.</param>
    /// <param name="onSignOut">Ends the linked account (FR-A1-4); puts the application back behind
    /// the sign-in screen.</param>
    /// <param name="onClose">Closes the settings window; the view stays mounted behind it.</param>
    /// <param name="launchAtLogin">Start-with-Windows control (FR-A1-13), or <c>null</c> on a
    /// platform where the setting cannot take effect — the entry is then not offered.</param>
    public SettingsViewModel(
        AppearanceChoice appearance,
        AccountSummary? account,
        string serverAddress,
        string license,
        Action<AppearanceChoice> onAppearance,
        Action onSignOut,
        Action onClose,
        ILaunchAtLogin? launchAtLogin = null,
        string? quickInputShortcut = null,
        string? stopShortcut = null)
    {
        this.launchAtLogin = launchAtLogin;
        // Seeded from the platform, not from stored intent; with no platform control this stays
        // false and the setter never changes it.
        launchesAtLogin = launchAtLogin?.IsEnabled ?? false;

        QuickInputShortcut = quickInputShortcut;
        StopShortcut = stopShortcut;

        this.onAppearance = onAppearance;

        Account = account;
        ServerAddress = serverAddress;
        License = license;

        // A fixed three-entry set, so bindings never see the collection change shape; which entry
        // reads as selected is all that ever moves.
        var options = new List<ThemeOption>();
        // One tile per enum value, ordered by the values' numeric order. If the seeded appearance
        // is not a defined value, no tile starts selected.
        options.AddRange(Enum.GetValues<AppearanceChoice>().Select(
            choice => new ThemeOption(choice, Choose) { IsSelected = choice == appearance }));
        Themes = new ReadOnlyCollection<ThemeOption>(options);

        CloseCommand = new Command(onClose);
        SignOutCommand = new Command(onSignOut);
    }

    /// <summary>The three appearance tiles, left to right in title-bar-menu order.</summary>
    public IReadOnlyList<ThemeOption> Themes { get; }

    /// <summary>The linked account whose sign-out is offered. Null when nothing is linked: there is
    /// then nothing to sign out of, so that command is not offered (FR-A1-4).</summary>
    public AccountSummary? Account { get; }

    /// <summary>Whether there is an account to sign out of: the account panel and its single action
    /// exist only while something is linked.</summary>
    public bool HasAccount => Account is not null;

    /// <summary>The product's logo is its wordmark, and the wordmark carries no account. The title
    /// bar therefore shows its own logo instead of the account avatar while nothing is linked
    /// (FR-A1-4).</summary>
    public bool IsSignedOut => Account is null;

    /// <summary>Where the session stands: connected or not, shown in the about line under the logo.</summary>
    public string? ServerAddress { get; }

    /// <summary>The license state, which controls whether the session runs (FR-A1-6); shown in the
    /// about line with the build.</summary>
    public string License { get; }

    /// <summary>Whether this platform offers the start-with-Windows control — a checkbox, since a
    /// browser has no place to run at login (FR-A1-13).</summary>
    public bool CanLaunchAtLogin => launchAtLogin is not null;

    /// <summary>The persisted start-with-Windows preference (FR-A1-9): on the next session over
    /// this identity, the application registers itself to run at login. There is deliberately no
    /// explicit save — flipping the control is the save, and the value survives sign-out.</summary>
    /// <remarks>After the call the preference holds what the platform says it holds, not what was
    /// asked: a refused write — or a disposition left disabled in Settings → Apps → Startup, which
    /// the platform never re-enables on its own — would otherwise leave the label promising the
    /// opposite of its consequence. The notice explains an unchanged control instead of implying
    /// it moved (FR-A1-13).</remarks>
    public bool LaunchesAtLogin
    {
        get => launchesAtLogin;
        set
        {
            // The platform writes its own change-notifications back (for example when the Apps →
            // Startup entry is disabled out of band), so the callback re-reading goes through the
            // same guard instead of re-entering the setter with an identical value.
            if (launchAtLogin is null || value == launchesAtLogin)
            {
                return;
            }

            var changed = launchAtLogin.TrySet(value);
            // Re-read after the write rather than storing the requested value, so the control
            // reflects what the platform actually holds.
            launchesAtLogin = launchAtLogin.IsEnabled;
            // The notice follows TrySet's own result: false shows it, true clears it, whatever
            // IsEnabled reads back.
            LaunchNotice = changed
                ? null
                : "Не удалось изменить запуск при входе в систему. Проверьте «Параметры → Приложения → Автозагрузка».";
            // Raised even when the re-read value equals the old one, so a checkbox that already
            // flipped itself is pulled back to the real state.
            Raise(nameof(LaunchesAtLogin));
        }
    }

    /// <summary>Explains why the persisted preference did not follow the control — the platform
    /// refused the write or re-enabled a disabled disposition (FR-A1-13). Drives the modal as its
    /// own line, since without it an unchanged checkbox reads as a control gone dead. Cleared by
    /// the next successful change.</summary>
    public string? LaunchNotice
    {
        get => launchNotice;
        private set
        {
            // HasLaunchNotice is derived from this field, so it is re-raised only when the notice
            // actually changed.
            if (Set(ref launchNotice, value))
            {
                Raise(nameof(HasLaunchNotice));
            }
        }
    }

    /// <summary>Whether <see cref="LaunchNotice"/> currently explains a change that did not take
    /// effect. Drives the inline note beside the start-with-Windows checkbox, which is the toggle
    /// that can fail out of band — the Apps → Startup card stays empty across a disable/enable
    /// round-trip (FR-A1-13).</summary>
    public bool HasLaunchNotice => launchNotice is not null;

    /// <summary>The in-session quick-input trigger, rendered in Avalonia gesture syntax, shown in the
    /// about line beside the notice keys (FR-A1-7); null hides the row.</summary>
    public string? QuickInputShortcut { get; }

    /// <summary>The in-session stop command, rendered in Avalonia gesture syntax, shown in the
    /// about line (FR-A1-15); null hides the row.</summary>
    public string? StopShortcut { get; }

    public bool HasQuickInputShortcut => QuickInputShortcut is not null;

    public bool HasStopShortcut => StopShortcut is not null;

    /// <summary>
    /// True if either row is present, so the shortcuts section hides only when both are null.
    /// </summary>
    public bool HasShortcuts => HasQuickInputShortcut || HasStopShortcut;

    /// <summary>Dismisses the floating window (FR-A1-4). Content-region only: the title bar keeps its
    /// button and with it the way back to settings and sign-out.</summary>
    public Command CloseCommand { get; }

    /// <summary>Ends the linked account (FR-A1-4). Confirmed in the modal first: on this build,
    /// signing out removes the connection's token and puts the application back behind the
    /// sign-in screen.</summary>
    public Command SignOutCommand { get; }

    // A tile being chosen both moves the ring and records the choice; every entry goes through the
    // same two effects, so only this one event carries them.
    private void Choose(AppearanceChoice choice)
    {
        // Every entry is rewritten, so exactly one stays selected and the previous one is cleared.
        foreach (var option in Themes)
        {
            option.IsSelected = option.Choice == choice;
        }

        // The ring has already moved when this runs, so it stays moved even if the callback
        // throws.
        onAppearance(choice);
    }
}
