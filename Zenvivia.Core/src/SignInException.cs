namespace Zenvivia.Core;

/// <summary>Why the server would not let this computer have a session, or why it could not even be spoken to.</summary>
public sealed class SignInException : Exception
{
    /// <summary>
    /// The message is fixed at construction from the failure. Code and Description stay available
    /// separately.
    /// </summary>
    public SignInException(
        SignInFailure failure,
        string? code = null,
        string? description = null,
        ConnectionFailure? connection = null,
        Exception? inner = null)
        : base(Text(failure, code, description, connection), inner)
    {
        Failure = failure;
        Code = code;
        Description = description;
        Connection = connection;
    }

    public SignInFailure Failure { get; }

    /// <summary>The error code the server returned, from the redirect or from the token endpoint.</summary>
    public string? Code { get; }

    /// <summary>The description the server attached to the error, if any.</summary>
    public string? Description { get; }

    /// <summary>What stopped the request from being sent at all, when that is why the sign-in failed.</summary>
    public ConnectionFailure? Connection { get; }

    /// <summary>
    /// For Denied and Rejected, the server's description wins over the generic text, and the code
    /// is shown only when there is no description. access_denied and invalid_grant always get their
    /// own text. The last arm covers Presentation (no browser to show the page) and any other value.
    /// </summary>
    private static string Text(SignInFailure failure, string? code, string? description,
        ConnectionFailure? connection) => failure switch
    {
        SignInFailure.Cancelled => "Вход отменён.",
        SignInFailure.InvalidCallback or SignInFailure.MissingCode =>
            "Сервер вернул неожиданный ответ. Попробуйте войти ещё раз.",
        SignInFailure.StateMismatch => "Ответ не относится к этому входу. Попробуйте войти ещё раз.",
        SignInFailure.Denied => code == "access_denied" ? "В доступе отказано."
            : description ?? $"Сервер отклонил вход ({code}).",
        SignInFailure.Rejected => code == "invalid_grant" ? "Вход истёк. Войдите заново."
            : description ?? $"Сервер отклонил вход ({code}).",
        SignInFailure.Connection => ConnectionFailures.Message(connection ?? ConnectionFailure.Unreachable),
        SignInFailure.InvalidResponse => "Сервер прислал ответ, который не удалось прочитать.",
        SignInFailure.AlreadyInProgress => "Вход уже выполняется.",
        SignInFailure.Storage => "Не удалось сохранить вход на этом компьютере.",
        _ => "Не удалось открыть окно входа.",
    };
}
