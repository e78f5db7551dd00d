/*
 * Data carried around a screen action: the call that asks for it, the state it is in while it
 * runs, and the result it ends with, together with a report about it.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Screen;

public sealed record ScreenActionCall(string Id, string Action,
    JsonNode Arguments, string ChatId)
{
    public ScreenCallActor Actor { get; init; }
    public string? TurnId { get; init; }
    public DateTimeOffset? Deadline { get; init; }
}

public abstract record ScreenActionProgress {
    /// <summary>
    /// The private constructor lets only the nested records derive, so Running, Paused and
    /// WaitingForPerson are the only kinds of progress.
    /// </summary>
    private ScreenActionProgress() { }

    /// <summary>A person's answer is what the action is waiting for;
    /// <paramref name="Request"/> is what is being asked of them.</summary>
    public sealed record WaitingForPerson(
        string RequestId, JsonNode Request) : ScreenActionProgress;

    public sealed record Running : ScreenActionProgress;
    public sealed record Paused : ScreenActionProgress;
}

public sealed record ScreenActionReport
{
    public string Summary { get; init; } = "";
    public string? Place { get; init; }
    public string? Application { get; init; }
    public int? Rung { get; init; }
    public ScreenApprovalSource? ApprovedBy { get; init; }
}

public sealed record ScreenActionOutcome(
    ScreenOutcome<JsonNode> Result, ScreenActionReport Report);
