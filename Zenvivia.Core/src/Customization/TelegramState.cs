namespace Zenvivia.Core.Customization;

/// <summary>The sign-in state of a Telegram account integration (the wire's snake_case values).</summary>
public enum TelegramState
{
    Active,
    Code,
    Password,
    Reauth,
    SessionInvalid,
    None,
    AwaitingCode,
}
