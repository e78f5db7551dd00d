namespace Zenvivia.Core;

/// <summary>
/// Вход истёк.
/// </summary>
public sealed class SignedOutException : Exception
{
    /// <summary>
    /// Fixed text that carries no cause and asks the user to sign in again.
    /// </summary>
    public SignedOutException() : base("Вход истёк. Войдите заново.")
    {
    }
}

/// <summary>
/// Состояние входа: статус, идентификатор сессии и идентификатор устройства.
/// </summary>
public sealed record AuthState(
    AuthStatus Status,
    string? SessionId = null,
    string? DeviceId = null);
