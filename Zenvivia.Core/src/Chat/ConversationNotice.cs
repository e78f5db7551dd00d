namespace Zenvivia.Core.Chat;

/// <summary>
/// One user-readable conversation notice. <see cref="Message"/> is the
/// canonical wording.
/// </summary>
public sealed record ConversationNotice(ConversationNoticeKind Kind, string Message)
{
    internal static ConversationNotice SignInRequired { get; } = new(
        ConversationNoticeKind.SignInRequired,
        "Вход истёк. Войдите заново.");

    private const string RequestFailed = "Не удалось выполнить запрос. Повторите попытку.";

    /// <summary>
    /// The notice a failed conversation operation shows. A server refusal wins
    /// over its transport-shaped envelope; transport failures carry their
    /// catalogued wording; anything else falls back to the request-failure line.
    /// </summary>
    internal static ConversationNotice Describing(Exception error)
    {
        // Sign-out is checked first and always yields the shared SignInRequired instance.
        if (error is SignedOutException) { return SignInRequired; }
        // Arm order matters. An ApiException with a Connection must match before the bare
        // ApiException arm, or connection losses would show the raw exception message.
        return error switch
        {
            TurnRefusalException refusal => Describing(refusal.Refusal),
            ApiException { Connection: { } connection } =>
                new ConversationNotice(ConversationNoticeKind.ConnectionLost, ConnectionFailures.Message(connection)),
            ApiException => new ConversationNotice(ConversationNoticeKind.Failed, error.Message),
            _ => new ConversationNotice(ConversationNoticeKind.Failed, RequestFailed),
        };
    }

    /// <summary>
    /// Any refusal not listed, including new subtypes, becomes Refused. Every arm shows the
    /// refusal's own Description.
    /// </summary>
    internal static ConversationNotice Describing(TurnRefusal refusal) => refusal switch
    {
        TurnRefusal.ChatBusy => new ConversationNotice(ConversationNoticeKind.ChatBusy, refusal.Description),
        TurnRefusal.InterruptNotFound
            or TurnRefusal.InterruptAlreadyResolved
            or TurnRefusal.PauseExpired => new ConversationNotice(ConversationNoticeKind.QuestionExpired, refusal.Description),
        _ => new ConversationNotice(ConversationNoticeKind.Refused, refusal.Description),
    };
}

/// <summary>
/// The async conversation phase: what the turn is doing while a run is in
/// flight, plus the canonical status line.
/// </summary>
public sealed record ConversationPhase(ConversationPhaseKind Kind, int Attempt = 0, int MaxAttempts = 0)
{
    /// <summary>
    /// These are shared instances, and record equality also makes fresh instances of the same kind
    /// compare equal to them.
    /// </summary>
    public static ConversationPhase Idle { get; } = new(ConversationPhaseKind.Idle);
    public static ConversationPhase Loading { get; } = new(ConversationPhaseKind.Loading);
    public static ConversationPhase Responding { get; } = new(ConversationPhaseKind.Responding);
    public static ConversationPhase Stopping { get; } = new(ConversationPhaseKind.Stopping);

    /// <summary>
    /// Attempt and MaxAttempts are meaningful only here and stay 0 otherwise. Reconnecting(2, 5)
    /// renders "попытка 2 из 5" with invariant formatting.
    /// </summary>
    public static ConversationPhase Reconnecting(int attempt, int maxAttempts)
        => new(ConversationPhaseKind.Reconnecting, attempt, maxAttempts);

    /// <summary>True while a run owns the chat; admission and cancellation follow it.</summary>
    public bool IsResponding => Kind is ConversationPhaseKind.Responding or ConversationPhaseKind.Stopping or ConversationPhaseKind.Reconnecting;

    /// <summary>The user-visible line for the live phase, or null when idle.</summary>
    public string? StatusText => Kind switch
    {
        ConversationPhaseKind.Reconnecting => string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"Связь прервалась. Подключаемся снова: попытка {Attempt} из {MaxAttempts}."),
        ConversationPhaseKind.Stopping => "Останавливаем ответ.",
        _ => null,
    };
}
