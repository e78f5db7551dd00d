/*
 * Exception that carries a RecordingAudioFailure value alongside its message and optional inner
 * exception.
 */
namespace Zenvivia.Core.Transcriber;

public sealed class RecordingAudioException(
    RecordingAudioFailure failure,
    string message,
    Exception? innerException = null) : Exception(message, innerException)
{
    public RecordingAudioFailure Failure { get; } = failure;
}
