/*
 * Defines the data passed around when an action needs the user's review. The request record
 * carries the details and builds its own JSON wire object. The answer record offers shared approve
 * and deny instances. The outcome hierarchy is closed to three cases: answered, withdrawn, or
 * expired.
 */
namespace Zenvivia.Core.Screen;

/// <summary>The review request.</summary>
public sealed record ScreenApprovalRequest
{
    public required string Id { get; init; }
    public required string CallId { get; init; }
    public string? ChatId { get; init; }
    public string? TurnId { get; init; }
    public ScreenCallActor? Actor { get; init; }
    public required string Action { get; init; }
    public int? Rung { get; init; }
    public required string Intent { get; init; }
    /// <summary>
    /// Sent on the wire under the key "command".
    /// </summary>
    public required string Subject { get; init; }
    /// <summary>
    /// Sent on the wire under the key "folder".
    /// </summary>
    public required string Place { get; init; }
    public required string Reason { get; init; }
    public IrreversibleKind? Kind { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// Sent on the wire as fractional Unix seconds, for example 1500 ms becomes 1.5 before
    /// ScreenMath.Rounded.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>Wire shape.</summary>
    public System.Text.Json.Nodes.JsonNode Wire => new System.Text.Json.Nodes.JsonObject
    {
        ["id"] = Id,
        ["intent"] = Intent,
        ["command"] = Subject,
        ["folder"] = Place,
        ["network"] = null,
        ["reason"] = Reason,
        ["expires_at"] = ScreenMath.Rounded(ExpiresAt.ToUnixTimeMilliseconds() / 1000.0),
    };
}

/// <summary>The user's answer to a review request.</summary>
public sealed record ScreenApprovalAnswer(ScreenDecision Decision, string? Amended = null, ScreenApprovalMode Mode = ScreenApprovalMode.Once)
{
    /// <summary>
    /// Both shared instances use Once mode and no amended text.
    /// </summary>
    public static readonly ScreenApprovalAnswer Approve = new(ScreenDecision.Approve);
    public static readonly ScreenApprovalAnswer Deny = new(ScreenDecision.Deny);
}

/// <summary>How the review request resolved. Exhaustive by contract.</summary>
public abstract record ScreenApprovalOutcome
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so a switch over these three
    /// covers every outcome.
    /// </summary>
    private ScreenApprovalOutcome()
    {
    }

    public sealed record Answered(ScreenApprovalAnswer Answer) : ScreenApprovalOutcome;

    public sealed record Withdrawn : ScreenApprovalOutcome;

    public sealed record Expired : ScreenApprovalOutcome;
}
