/*
 * Builds the failure message from its kind, and quotes the status only when the server rejected
 * the registration.
 */
namespace Zenvivia.Core.Local;

internal sealed partial class RegistrationException
{
    public RegistrationException(Failure kind, int status)
        : base(kind == Failure.Rejected ? $"Сервер отказал в регистрации устройства: {status}." : $"Регистрация устройства не удалась: {kind}.")
    {
        Kind = kind;
        Status = status;
    }
}
