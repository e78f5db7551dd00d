namespace Zenvivia.Core.Chat;

public sealed partial class TurnStreamer
{
    /// <summary>
    /// Sends the request (or attaches from since) and follows the stream to its final event. A
    /// dropped connection, or a stream that ends without a final event, is picked up again after
    /// the last event id seen, up to the policy's attempts with its backoff between them; with no
    /// id yet, the turn is read again from its start and reported as restarted.
    /// </summary>
    private async IAsyncEnumerable<TurnUpdate> RunAsync(
        string chatId, TurnRequest? request, string? since, bool attach,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellation = default)
    {
        var lastId = since;
        var failures = 0;
        var reopened = false;
        while (true)
        {
            // Attaching always resumes; a sent turn is sent again (the same request id) until an
            // event id is known.
            var frames = lastId is null && !attach && request is not null
                ? service.SendAsync(request, cancellation)
                : service.ResumeAsync(chatId, lastId ?? "0", cancellation);
            var restarted = reopened && lastId is null;
            Exception? lost = null;
            await using (var reading = frames.GetAsyncEnumerator(cancellation))
            {
                while (true)
                {
                    try
                    {
                        if (!await reading.MoveNextAsync().ConfigureAwait(false)) break;
                    }
                    catch (ApiException e) when (IsConnectionLoss(e))
                    {
                        lost = e;
                        break;
                    }

                    if (reopened)
                    {
                        reopened = false;
                        failures = 0;
                        yield return new TurnUpdate.Reconnected();
                        if (restarted) yield return new TurnUpdate.Restarted();
                    }
                    var frame = reading.Current;
                    if (frame.Id is not null) lastId = frame.Id;
                    yield return new TurnUpdate.Event(frame.Event);
                    if (frame.Event.IsFinal) yield break;
                }
            }

            cancellation.ThrowIfCancellationRequested();
            failures++;
            if (failures > policy.MaxAttempts)
                throw lost as ApiException ?? new ApiException(ConnectionFailure.Lost);
            reopened = true;
            yield return new TurnUpdate.Reconnecting(failures, policy.MaxAttempts);
            await sleep(policy.Delay(failures), cancellation).ConfigureAwait(false);
        }
    }

    /// <summary>No answer, or one that says nothing about the turn itself.</summary>
    private static bool IsConnectionLoss(ApiException error) =>
        error.Connection is not null || error.Server is { } server && TurnService.IsStatusUnknown(server.Status);
}
