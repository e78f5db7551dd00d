/*
 * Reads server details from failed calls: only an ApiException carries a server error, and the
 * "detail" field of its body is exposed as an object or as non-blank text.
 */
namespace Zenvivia.Core.Customization;

public static class ServiceErrors
{
    public static ServerError? ServerError(this Exception error) => (error as ApiException)?.Server;
    public static bool IsCancellation(this Exception error) => error is OperationCanceledException;
    public static System.Text.Json.Nodes.JsonNode? ServerDetail(this Exception error) =>
        error.ServerError()?.Body.At("detail") is System.Text.Json.Nodes.JsonObject value ? value : null;
    public static string? ServerDetailText(this Exception error) => error.ServerError()?.Body.At("detail").NonBlank();
    /// <summary>
    /// Other exception types, and an ApiException with an empty message, get a generic Russian
    /// retry prompt.
    /// </summary>
    public static string UserMessage(this Exception error) =>
        error is ApiException value && error.Message is { Length: > 0 } ? value.Message : "Не удалось выполнить запрос. Повторите попытку.";
}
