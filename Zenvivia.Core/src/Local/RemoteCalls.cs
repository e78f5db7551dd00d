using System.Text.Json.Nodes;

namespace Zenvivia.Core.Local;

/// <summary>
/// What denied, expired, unknown workspace, unsupported, released a secret, or could not be carried out, as the
/// closed set of <see cref="ActionErrorCode"/>. No such condition is ever a grant.
/// </summary>
public sealed record ActionError(ActionErrorCode Code, string Message, string? Permission = null);

/// <summary>An <see cref="ActionError"/> surfaced as an exception, where exceptions are the caller's idiom.</summary>
public sealed class ActionException : Exception
{
    /// <summary>
    /// The exception message is the error's message, and the full error stays reachable through
    /// Error.
    /// </summary>
    public ActionException(ActionError error) : base(error.Message)
    {
        Error = error;
    }

    public ActionException(ActionErrorCode code, string message, string? permission = null)
        : this(new ActionError(code, message, permission))
    {
    }

    public ActionError Error { get; }
    public ActionErrorCode Code => Error.Code;
}

/// <summary>
/// The terminal result of a remote action: <c>{ value }</c> on success or <c>{ error }</c> on failure, never both.
/// </summary>
public readonly record struct ActionOutcome<T>
{
    /// <summary>
    /// Only Success and Failure build an outcome, so exactly one of the two cases holds.
    /// </summary>
    private ActionOutcome(T? value, ActionError? error)
    {
        Value = value;
        Error = error;
    }

    public T? Value { get; }
    public ActionError? Error { get; }
    /// <summary>
    /// Success depends only on Error being null, so a success whose value is null still counts as
    /// success.
    /// </summary>
    public bool IsSuccess => Error is null;

    public static ActionOutcome<T> Success(T value) => new(value, null);
    public static ActionOutcome<T> Failure(ActionError error) => new(default, error);

    /// <summary>The value, or the error surfaced as an <see cref="ActionException"/>.</summary>
    public T Get() => Error is { } error ? throw new ActionException(error) : Value!;
}

/// <summary>Who initiated a call. The type is required; the id is opaque.</summary>
public sealed record CallActor(string Type, string Id)
{
    internal JsonObject Json => new() { ["type"] = Type, ["id"] = Id };

    internal static CallActor? FromJson(JsonNode? node)
    {
        if (WireJson.NonBlank(Zenvivia.Core.Json.At(node, "type")) is not { } type)
        {
            return null;
        }
        // A missing or blank type yields no actor at all, while a missing id becomes empty.
        return new CallActor(type, Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "id")) ?? "");
    }
}

/// <summary>One routed action request as it arrived.</summary>
public sealed record ActionCall
{
    public required string Id { get; init; }
    public required string Action { get; init; }
    public required string WorkspaceId { get; init; }
    /// <summary>Canonical JSON arguments, exactly as the requester sent them, or absent when there were none.</summary>
    public string? Args { get; init; }
    public CallActor? Actor { get; init; }
    public string? ChatId { get; init; }
    public string? TurnId { get; init; }
    public DateTimeOffset? Deadline { get; init; }
    /// <summary>The serialized <see cref="AccessDecision"/>, or absent.</summary>
    public string? Decision { get; init; }

    internal static ActionCall? FromMessage(JsonNode? message)
    {
        // A message without a non-blank id is dropped whole. Every other field falls back to a
        // default or absence.
        if (WireJson.NonBlank(Zenvivia.Core.Json.At(message, "id")) is not { } id)
        {
            return null;
        }
        // Absent action and workspace_id become empty strings, which the verifier then compares as
        // they are.
        return new ActionCall
        {
            Id = id,
            Action = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(message, "action")) ?? "",
            WorkspaceId = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(message, "workspace_id")) ?? "",
            Args = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(message, "args")),
            Actor = CallActor.FromJson(Zenvivia.Core.Json.At(message, "actor")),
            ChatId = WireJson.NonBlank(Zenvivia.Core.Json.At(message, "chat_id")),
            TurnId = WireJson.NonBlank(Zenvivia.Core.Json.At(message, "turn_id")),
            Deadline = WireJson.Number(Zenvivia.Core.Json.At(message, "deadline")) is { } deadline ? UnixTime.From(deadline) : null,
            Decision = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(message, "decision")),
        };
    }
}
