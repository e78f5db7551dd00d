using System.Text.Json.Nodes;

namespace Zenvivia.Core.Local;

/// The screen capability and the actions that belong to it.
public static class ScreenActions
{
    public const string Capability = "screen";

    /// <summary>
    /// Ordinal and case-sensitive; the bare capability name "screen" does not match.
    /// </summary>
    public static bool Contains(string action) => action.StartsWith("screen_", StringComparison.Ordinal);
}

/// One model-requested screen action with the chat and turn it belongs to.
public sealed record ScreenActionCall
{
    public required string Id { get; init; }
    public required string Action { get; init; }
    public required JsonNode Arguments { get; init; }
    public CallActor Actor { get; init; }
    public required string ChatId { get; init; }
    public required string TurnId { get; init; }
    public DateTimeOffset? Deadline { get; init; }

    /// <summary>
    /// JsonNode compares by reference, so generated record equality would treat equal argument
    /// trees as different. DeepEquals compares them by content.
    /// </summary>
    public bool Equals(ScreenActionCall? other) =>
        other is not null && Id == other.Id && Action == other.Action && Actor == other.Actor && ChatId == other.ChatId &&
        TurnId == other.TurnId && Deadline == other.Deadline && JsonNode.DeepEquals(Arguments, other.Arguments);

    /// <summary>
    /// Hashes only Id, which stays consistent because equal calls always share Id.
    /// </summary>
    public override int GetHashCode() => Id.GetHashCode(StringComparison.Ordinal);
}

/// Progress toward the call's report.
public abstract record ScreenActionProgress
{
    /// The call waits for a person to answer a request.
    public sealed record WaitingForPerson(string RequestId, JsonNode Request) : ScreenActionProgress;

    /// The call is paused.
    public sealed record Paused : ScreenActionProgress;

    /// The action is running.
    public sealed record Running : ScreenActionProgress;
}

/// What a finished screen action reports.
public sealed record ScreenActionReport
{
    public string Summary { get; init; } = "";
    public string? Place { get; init; }
    public string? Application { get; init; }
    public int? Rung { get; init; }
    public ApprovalSource? ApprovedBy { get; init; }
}
