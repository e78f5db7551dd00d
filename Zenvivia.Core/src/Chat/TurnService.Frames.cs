namespace Zenvivia.Core.Chat;

public sealed partial class TurnService
{
    /// <summary>
    /// Reads one SSE stream as turn frames, each carrying the event id it came under, and stops
    /// after the final one. With refusals on, an error answer before the stream becomes a
    /// <see cref="TurnRefusalException"/>; otherwise it stays an <see cref="ApiException"/>.
    /// </summary>
    private async IAsyncEnumerable<TurnFrame> FramesAsync(
        Func<ApiRequest> request, bool refusals,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellation = default)
    {
        await using var events = api.EventsAsync(request(), cancellation).GetAsyncEnumerator(cancellation);
        while (true)
        {
            try
            {
                if (!await events.MoveNextAsync().ConfigureAwait(false)) yield break;
            }
            catch (ApiException e) when (refusals && e.Server is { } server)
            {
                throw new TurnRefusalException(TurnRefusal.From(server));
            }

            var sse = events.Current;
            foreach (var evt in TurnEvent.Parse(sse.Data))
            {
                yield return new TurnFrame(evt, sse.Id);
                if (evt.IsFinal) yield break;
            }
        }
    }
}
