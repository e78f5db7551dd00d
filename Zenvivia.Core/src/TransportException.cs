namespace Zenvivia.Core;

/// <summary>The transport could not complete an exchange with the server.</summary>
public sealed class TransportException(ConnectionFailure failure, Exception? inner = null)
    : Exception(ConnectionFailures.Message(failure), inner)
{
    public ConnectionFailure Failure { get; } = failure;
}
