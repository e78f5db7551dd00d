using Zenvivia.Core;
using Zenvivia.Core.Agents;

namespace Zenvivia.UI.Agents;

/// <summary>
/// A toast message about something that happened — disappears by itself. A single shared slot:
/// the latest one wins, in order not to litter the interface with a column of tooltips.
/// </summary>
internal sealed record AgentsNotice(Guid Id, string Text, AgentTone Tone);

/// <summary>
/// The shared "brain" of the section — passed to every screen, and saves us from threading
/// several dependencies through every constructor.
/// </summary>
/// <remarks>
/// Holds services, transient UI state and navigation callbacks; changes to that state are
/// announced via <see cref="Touch"/>.
/// </remarks>
internal sealed class AgentsContext
{
    private readonly Func<TimeSpan, CancellationToken, Task> sleep;
    /// <summary>
    /// Belongs to the most recent notice only; cancelling it stops that notice's pending hide.
    /// </summary>
    private CancellationTokenSource? noticeTimer;
    /// <summary>
    /// Once set, Notify does nothing and Touch raises no Changed event.
    /// </summary>
    private bool isDisposed;

    /// <summary>Open a chat with the given agent (sidebar and agent menu).</summary>
    public Action<string> OnOpenChat { get; set; } = _ => { };

    /// <summary>
    /// Open an existing chat chosen from the agent's chat list — as opposed to
    /// <see cref="OnOpenChat"/>, which starts a new blank one.
    /// </summary>
    public Action<string> OnOpenExistingChat { get; set; } = _ => { };

    /// <summary>Start a chat from the section.</summary>
    public Action<string, string>? OnStartChat { get; set; }

    /// <summary>Open the agent-management UI on a given one (the agent's own menu).</summary>
    public Action<string> OpenSettings { get; set; } = _ => { };

    /// <summary>The agent's menu's "Run the process".</summary>
    public Action<string>? OnOpenWorkflow
    {
        // Assigning this raises Changed so screens redraw the agent menu with or without the item.
        get; set { field = value; Touch(); }
    }

    /// <summary>Click on an agent's menu item — go to "Add integration".</summary>
    public Action? OnAddIntegration { get; set { field = value; Touch(); } }

    /// <summary>Switch to the section's list of agents.</summary>
    public Action ShowCatalog { get; set; } = () => { };

    /// <summary>Open the given agent — the agent's menu entry.</summary>
    public Action<string> OpenAgent { get; set; } = _ => { };

    /// <summary>
    /// Go through the list again. The section's "retry" button calls this.
    /// </summary>
    public Func<Task> ReloadCatalog { get; set; } = () => Task.CompletedTask;

    /// <summary>A new agent has been created.</summary>
    public Action<Agent> Created { get; set; } = _ => { };

    /// <summary>
    /// Signal to the screens that the interface state has potentially changed. Assigning the
    /// observed properties does this by itself; <see cref="Touch"/> is needed for other edits.
    /// </summary>
    public event Action? Changed;
    public void Touch()
    {
        // After Dispose no handler is called, even if a late hide or setter runs.
        if (!isDisposed)
            Changed?.Invoke();
    }

    /// <summary>Wait for the given time — through the injected delay (testable).</summary>
    public Task Sleep(TimeSpan duration, CancellationToken cancellation = default)
        => sleep(duration, cancellation);

    private IReadOnlyList<ModelOption> models = Array.Empty<ModelOption>();

    /// <summary>The model switcher's human-readable options.</summary>
    public IReadOnlyList<ModelOption> Models
    {
        get => models;
        set { models = value; Touch(); }
    }

    /// <summary>Can he see and manage plugins at all?</summary>
    public bool ArePluginsAllowed => !IsDenied(FeatureAccess?.Features, "plugins");

    /// <summary>Can this user create new agents at all?</summary>
    public bool CanCreateAgents => !IsDenied(FeatureAccess?.Permissions, "agents.create");

    /// <summary>A platform admin.</summary>
    public bool IsPlatformAdmin => User?.Role == "super_admin";

    /// <summary>Can he disable masking — the section shows this option only to those who can.</summary>
    public bool CanDisableMasking => User?.CanDisableMasking ?? true;

    /// <summary>Is the channel available? Without known capabilities only the chat is.</summary>
    public bool IsAvailable(AgentChannel channel) => Capabilities?.IsAvailable(channel) ?? channel == AgentChannel.Web;

    /// <summary>The control panel the section lives inside.</summary>
    public IAgentsDesktop Desktop { get; set; } = NoDesktop.Instance;

    private AgentCapabilities? capabilities;

    /// <summary>What the configured provider can do.</summary>
    public AgentCapabilities? Capabilities
    {
        get => capabilities;
        set { capabilities = value; Touch(); }
    }

    /// <summary>The signed-in user — their role and masking flag.</summary>
    public SessionUser? User { get; set { field = value; Touch(); } }

    private FeatureAccess? featureAccess;

    /// <summary>
    /// The org-level feature/permission decisions the server already computed for this user.
    /// </summary>
    public FeatureAccess? FeatureAccess
    {
        get => featureAccess;
        set { featureAccess = value; Touch(); }
    }

    /// <summary>Does the server explicitly deny this feature/permission flag?</summary>
    private static bool IsDenied(IReadOnlyDictionary<string, FeatureDecision>? decisions, string key)
        => decisions is not null && decisions.TryGetValue(key, out var decision) && !decision.Effective;

    private AgentsNotice? notice;

    /// <summary>Is there a currently visible message (if so — it has already been launched and will hide itself)?</summary>
    public AgentsNotice? Notice
    {
        get => notice;
        // Only Notify, DismissNotice and the delayed hide assign this, and each assignment raises
        // Changed.
        private set { notice = value; Touch(); }
    }

    /// <summary>Show a message for a few seconds (if one had just been shown — its lifetime is reset).</summary>
    public void Notify(string text, AgentTone tone = AgentTone.Success)
    {
        if (isDisposed) return;

        // A fresh Id lets the delayed hide tell two notices with the same text and tone apart.
        var value = new AgentsNotice(Guid.NewGuid(), text, tone);

        // Cancelling first makes the previous notice's delayed hide stop instead of clearing this
        // one.
        noticeTimer?.Cancel();
        var timer = noticeTimer = new CancellationTokenSource();
        Notice = value;

        // Fire-and-forget: HideLaterAsync catches the sleep's exceptions itself, so nothing is
        // observed here.
        _ = HideLaterAsync(value, timer.Token);
    }

    private async Task HideLaterAsync(AgentsNotice notice, CancellationToken cancellation)
    {
        // Any failure of the wait, cancellation included, leaves the notice in place.
        try { await sleep(TimeSpan.FromSeconds(4), cancellation); }

        catch (Exception) { return; }
        // The Id check stops an older timer from clearing a newer notice, e.g. one shown after a
        // dismiss.
        if (cancellation.IsCancellationRequested || Notice?.Id != notice.Id) return;

        Notice = null;
    }

    /// <summary>Manually close the current message — if one is still visible.</summary>
    public void DismissNotice()
    {
        // The pending hide would find no matching notice anyway; cancelling just ends its wait
        // early.
        noticeTimer?.Cancel();
        Notice = null;
    }

    /// <summary>
    /// Duplicate the agent — opening its copy's settings screen once it's created; the original
    /// stays exactly as it was.
    /// </summary>
    public async Task DuplicateAsync(string agentId)
    {
        try
        {
            // If this throws, nothing is opened and only the error notice is shown.
            var duplicate = await Services.Agents.DuplicateAsync(agentId);
            await ReloadCatalog();

            Notify($"Создана копия: «{duplicate.Name}»");
            // Opens the copy's settings with the Id the service returned.
            OpenSettings(duplicate.Id);
        }
        catch (Exception ex)
        {
            Notify(AgentFormat.Message(ex, "Не удалось создать копию агента"), AgentTone.Danger);
        }
    }

    /// <summary>
    /// Delay and clock come from outside so tests can run the four-second hide and timestamps
    /// without real time.
    /// </summary>
    public AgentsContext(AgentsServices services, Func<TimeSpan, CancellationToken, Task> sleep, Func<DateTimeOffset> now)
    {
        Services = services;
        this.sleep = sleep;
        Now = now;
    }

    public AgentsServices Services { get; }

    /// <summary>A reference to the current moment — for relative timestamps (testable).</summary>
    public Func<DateTimeOffset> Now { get; }

    public void Dispose()
    {
        // Stops the pending hide so it cannot touch state after disposal.
        noticeTimer?.Cancel();
        isDisposed = true;
    }
}
