using System.Text.Json.Nodes;

namespace Zenvivia.Core.Local;

// The approvals package: the pending request, what it asks about, and how it
// ended.

// What the approval stage is asking about: a command (shell tool), a write of a
// file (write tool), or a read of one.
public abstract record ApprovalKind
{
    // Two commands are equal when their environments hold the same pairs.
    public sealed record Command(IReadOnlyDictionary<string, string> Environment) : ApprovalKind
    {
        /// <summary>
        /// Compared pair by pair rather than by reference, so two maps with the same entries in a
        /// different order are equal. Equal counts plus every pair found in the other map means the
        /// two hold the same pairs. Keys are looked up with the other map's comparer.
        /// </summary>
        public bool Equals(Command? other) =>
            other is not null
            && Environment.Count == other.Environment.Count
            && Environment.All(pair => other.Environment.TryGetValue(pair.Key, out var value) && value == pair.Value);

        /// <summary>
        /// Only the count is hashed, which keeps equal commands on equal hashes whatever the pair
        /// order.
        /// </summary>
        public override int GetHashCode() => Environment.Count;
    }

    // Two writes are equal when their contents match byte for byte; a missing
    // `Before` only equals another missing one.
    public sealed record Write(byte[] Before, byte[] After) : ApprovalKind
    {
        /// <summary>
        /// Arrays are compared by content, because the record's own equality would compare array
        /// references.
        /// </summary>
        public bool Equals(Write? other) =>
            other is not null
            && After.AsSpan().SequenceEqual(other.After)
            && (Before is null) == (other.Before is null)
            && (Before is null || Before.AsSpan().SequenceEqual(other.Before));

        /// <summary>
        /// Equal writes have equal `After` lengths, so this hash agrees with `Equals`.
        /// </summary>
        public override int GetHashCode() => After.Length;
    }

    // A read of a file. `LooksSecret` says whether the file looks like a secret.
    public sealed record Read(bool LooksSecret) : ApprovalKind;
}

// One decision the containment core is asking about, already carrying the
// description it would show a human. `Intent`, `Command` and `Folder` are display
// data. `Network` is a command's access request, `null` otherwise.
public sealed record ApprovalRequest
{
    public required string Id { get; init; }

    public required string CallId { get; init; }

    public required string WorkspaceId { get; init; }

    public string? ChatId { get; init; }

    public string? TurnId { get; init; }

    public required ApprovalKind Kind { get; init; }

    public required string Intent { get; init; }

    public required string Command { get; init; }

    public required string Folder { get; init; }

    public NetworkAccess? Network { get; init; }

    public CallActor? Actor { get; init; }

    public required DateTimeOffset CreatedAt { get; init; }

    // The deadline sent as `expires_at` on the wire.
    public required DateTimeOffset ExpiresAt { get; init; }

    // Whether an always-allow answer may be offered for this request.
    public required bool CanAllowAlways { get; init; }

    // The wire data object; `network` is null unless the command asks for access.
    internal JsonObject Wire => new()
    {
        ["id"] = Id,
        ["intent"] = Intent,
        ["command"] = Command,
        ["folder"] = Folder,
        ["network"] = Network is { } access ? NetworkAccesses.Title(access) : null,
        ["expires_at"] = UnixTime.Rounded(ExpiresAt),
    };
}

// How a request ended: answered, run to its deadline (`Expired`), or withdrawn
// by its owner (`Withdrawn`).
internal abstract record ApprovalOutcome
{
    public sealed record Answered(ApprovalAnswer Answer) : ApprovalOutcome;

    /// <summary>
    /// It carries no data, so all instances are equal.
    /// </summary>
    public sealed record Expired : ApprovalOutcome;

    public sealed record Withdrawn : ApprovalOutcome;
}
