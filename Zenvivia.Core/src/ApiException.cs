namespace Zenvivia.Core;

/// <summary>A call to the server that failed: either the server answered with an error, or it could not be reached.</summary>
public sealed class ApiException : Exception
{
    public ApiException(ServerError server) : base(server.Message) => Server = server;

    public ApiException(ConnectionFailure connection, Exception? inner = null)
        : base(ConnectionFailures.Message(connection), inner) => Connection = connection;

    /// <summary>What the server answered, when it answered.</summary>
    public ServerError? Server { get; }

    /// <summary>Why the server could not be reached, when it was not.</summary>
    public ConnectionFailure? Connection { get; }

    /// <summary>A successful answer that could not be read.</summary>
    public static ApiException Malformed() => new(new ServerError(200, "Сервер прислал ответ, который не удалось прочитать.", "malformed_response"));
}
