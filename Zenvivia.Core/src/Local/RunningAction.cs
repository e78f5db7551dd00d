using Zenvivia.Core.Local;

namespace Zenvivia.Core.Local;

/// <summary>
/// What this computer is doing right now, in plain language, recorded
/// BEFORE the action runs and removed when it ends —
/// "running now" is one of the
/// four mandatory widgets on the chat surface, and knowing what the device
/// is busy doing is what lets a viewer decline to interrupt it.
/// <para>
/// It is deliberately NOT the same thing as an <see cref="ApprovalRequest"/>:
/// a tool which needs no approval still executes here, and a viewer still
/// needs to see it — this is about what the device is doing, not only what it
/// was asked to do. And it is not the same thing as the execution ledger, the
/// permanent sealed record: the ledger keeps its failures in the clear, while
/// this is a screen cache that an action's completion removes.
/// </para>
/// <para>
/// One action may span several turns: a brutal command
/// is asked once ("ran a long time ago") and then KEEPS going across
/// later turns until it is stopped — and a turn which only reports on it is
/// not presented as a turn which asked for it. That is why this is keyed by
/// its own <see cref="Id"/> and carries the <see cref="TurnId"/> only as
/// provenance: one authorisation may outlive the turn which gave it.
/// </para>
/// </summary>
public sealed record RunningAction
{
    /// <summary>
    /// The key of this entry. An action that keeps going across later turns keeps the same Id, so
    /// ending it must remove the entry by Id, not by TurnId.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// The exact local tool name (<c>LocalEnvironmentTools.WriteFile</c> and
    /// the rest) — never a friendly rendering. Requirement 1.1: exact names,
    /// identifiers and paths stay exact.
    /// </summary>
    public required string Action { get; init; }

    /// <summary>What the action is doing, in one line, plain Russian.</summary>
    public string Summary { get; init; } = "";

    /// <summary>Where it runs and whose data it writes — a computer is not
    /// chat-only.</summary>
    public required string WorkspaceId { get; init; }

    /// <summary>The chat around it, or null when there is none.</summary>
    public string? ChatId { get; init; }

    /// <summary>Which turn asked for it — provenance, not an ownership key.</summary>
    public string? TurnId { get; init; }

    public CallActor? Actor { get; init; }

    /// <summary>
    /// Required, so no entry can exist without a start time for a viewer to see.
    /// </summary>
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>
    /// A record created without a phase starts as Checking, and each instance gets its own new
    /// phase object.
    /// </summary>
    public RunningPhase Phase { get; init; } = new RunningPhase.Checking();
}
