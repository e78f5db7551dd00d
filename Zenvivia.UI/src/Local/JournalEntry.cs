using System;

namespace Zenvivia.UI.Local;

/// <summary>
/// One row in the action journal: what was done, with what, when, and —
/// when it wasn't allowed through — why. <c>ErrorCode</c> / <c>Detail</c> keep
/// declined / failed runs explainable.
/// </summary>
public sealed record JournalEntry(
    string Id,
    string Action,
    string Summary,
    string WorkspaceId,
    JournalOutcome Outcome,
    DateTimeOffset At)
{
    /// <summary>
    /// These optional fields start null and count in record equality, so entries differ when any of
    /// them differ.
    /// </summary>
    public string? ChatId { get; init; }
    public string? TurnId { get; init; }
    public string? Folder { get; init; }
    public ApprovalSource? ApprovedBy { get; init; }
    public string? ErrorCode { get; init; }
    public string? Detail { get; init; }
}
