namespace Zenvivia.Core;

/// <summary>Texts for the ways the server can be out of reach.</summary>
public static class ConnectionFailures
{
    public static string Message(ConnectionFailure failure) => failure switch
    {
        ConnectionFailure.Offline => "Нет подключения к интернету.",
        ConnectionFailure.TimedOut => "Сервер не ответил вовремя. Повторите попытку.",
        ConnectionFailure.Lost => "Связь с сервером прервалась. Повторите попытку.",
        _ => "Не удалось связаться с сервером. Проверьте адрес и подключение.",
    };
}
