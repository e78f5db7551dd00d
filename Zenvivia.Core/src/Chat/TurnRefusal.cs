/*
 * Turns a server error from a chat turn into one of a closed set of refusal records, each with a
 * user-facing text. From branches on the HTTP status and, for 409 conflicts, on the error code. It
 * pulls extra fields out of the error body through Json.At and JsonReading.NonBlank. Description
 * then reads the text back from whichever case was built.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>Why a turn could not be completed.</summary>
public abstract record TurnRefusal
{
    /// <summary>
    /// Private so that only the nested records can derive, which keeps the set of cases fixed for
    /// the switches below.
    /// </summary>
    private TurnRefusal()
    {
    }

    /// <summary>The refusal's own body, when one came with it.</summary>
    public System.Text.Json.JsonDocument? Body { get; init; }

    /// <summary>
    /// Each case returns its own text. InterruptAlreadyResolved carries none, so it falls to the
    /// default arm's fixed text.
    /// </summary>
    public string Description => this switch
    {
        ChatBusy busy => busy.Message,
        InterruptNotFound gone => gone.Message,
        PauseExpired expired => expired.Message,
        ConfirmationRequired confirm => confirm.Message,
        ChannelPaused paused => paused.Message,
        Forbidden denied => denied.Message,
        Rejected rejected => rejected.Error.Message,
        _ => "На этот вопрос уже ответили.",
    };

    /// <summary>
    /// A 403 always gets fixed text. A 409 with an unlisted code becomes Rejected, as does any
    /// other status, and Rejected keeps the whole ServerError.
    /// </summary>
    public static TurnRefusal From(ServerError error) => error.Status switch
    {
        403 => new Forbidden("Писать в этот чат нельзя: он принадлежит другому человеку."),
        409 => error.Code switch
        {
            // The status of the run that owns the chat, when the server reports it.
            "chat_busy" => new ChatBusy(
                Status: JsonReading.NonBlank(Json.At(error.Body, "status")) ?? "running",
                RunId: JsonReading.NonBlank(Json.At(error.Body, "runId")),
                MessageId: JsonReading.NonBlank(Json.At(error.Body, "messageId")),
                Message: error.Message),
            "interrupt_not_found" => new InterruptNotFound(
                OwnText(error, "Этот вопрос агента уже неактуален: ответьте на текущий вопрос или напишите «стоп».")),
            "interrupt_already_resolved" => AlreadyResolved(error),
            "pause_expired" => new PauseExpired(OwnText(error, "Время ответа на этот вопрос истекло. Задайте вопрос заново.")),
            // Product and channel refusals arrive as conflicts too, and their text is the message.
            "WORKFLOW_CONFIRMATION_REQUIRED" => new ConfirmationRequired(error.Message),
            "agent_channel_paused" => new ChannelPaused(error.Message),
            _ => new Rejected(error),
        },
        _ => new Rejected(error),
    };

    private static TurnRefusal AlreadyResolved(ServerError error)
    {
        var detail = Json.At(error.Body, "detail");
        // The answer and message id come from the body's nested detail node, each null when
        // missing or blank.
        return new InterruptAlreadyResolved(
            JsonReading.NonBlank(Json.At(detail, "answer")),
            JsonReading.NonBlank(Json.At(detail, "messageId")));
    }

    private static string OwnText(ServerError error, string fallback)
    {
        var detail = Json.At(error.Body, "detail");
        // Keeps the server's message only when detail itself or detail.message is non-blank. For
        // example, a body with no detail yields the fallback text.
        return JsonReading.NonBlank(detail) is null && JsonReading.NonBlank(Json.At(detail, "message")) is null
            ? fallback
            : error.Message;
    }

    public sealed record ChatBusy(string Status, string? RunId, string? MessageId, string Message) : TurnRefusal;
    public sealed record InterruptNotFound(string Message) : TurnRefusal;
    public sealed record InterruptAlreadyResolved(string? Answer, string? MessageId) : TurnRefusal;
    public sealed record PauseExpired(string Message) : TurnRefusal;
    public sealed record ConfirmationRequired(string Message) : TurnRefusal;
    public sealed record ChannelPaused(string Message) : TurnRefusal;
    public sealed record Forbidden(string Message) : TurnRefusal;
    public sealed record Rejected(ServerError Error) : TurnRefusal;
}
