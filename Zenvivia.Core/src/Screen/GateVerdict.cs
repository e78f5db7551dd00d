namespace Zenvivia.Core.Screen;

/// <summary>
/// Everything the gate needs to decide on one screen action: the configured
/// policy, the identified app, the action's facts, and the runtime context
/// the dispatcher could gather.
/// </summary>
public sealed record GateInput(
    ScreenPolicy Policy,
    AppIdentity App,
    ActionFacts Facts)
{
    public bool IsOwnProcess { get; init; }

    public string? PageUrl { get; init; }

    public string? WindowTitle { get; init; }

    public bool IsScreenLocked { get; init; }

    /// <summary>
    /// Starts empty, so an input without history needs no null check.
    /// </summary>
    public WindowHistory History { get; init; } = new();

    public int Interventions { get; init; }

    /// <summary>
    /// Defaults to the local clock when the input is built; set it explicitly to make a decision
    /// repeatable.
    /// </summary>
    public DateTimeOffset Now { get; init; } = DateTimeOffset.Now;

    public TimeSpan LookFreshness { get; init; } = TimeSpan.FromSeconds(120);

    public bool ConfirmUnidentifiedPoint { get; init; } = true;

    public bool ClipboardIsOwn { get; init; }
}

/// <summary>
/// Why the gate asks for confirmation: the kind of irreversible step, if any,
/// and a readable reason.
/// </summary>
public sealed record GateConfirmation(IrreversibleKind? Kind, string Reason);

/// <summary>
/// The gate's decision: allow, confirm, or deny.
/// </summary>
public abstract record GateVerdict
{
    /// <summary>
    /// The private constructor closes the hierarchy: only the nested records can derive, so every
    /// verdict is Allow, Confirm or Deny.
    /// </summary>
    private GateVerdict()
    {
    }

    public sealed record Allow(ScreenApprovalSource By) : GateVerdict;

    public sealed record Confirm(GateConfirmation Confirmation) : GateVerdict;

    public sealed record Deny(ScreenError Error, ScreenApprovalSource By) : GateVerdict;
}
