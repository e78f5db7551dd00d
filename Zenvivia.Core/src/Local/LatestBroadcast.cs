/*
 * Each subscriber gets its own channel that holds one value. The oldest value is dropped, so a
 * reader that falls behind only sees the latest. One lock guards the subscriber list and the
 * completed flag.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Zenvivia.Core.Local;

/// <summary>
/// Hands each subscriber the current value and then every later one; a slow reader skips to the latest.
/// </summary>
internal sealed class LatestBroadcast<T>
{
    private readonly Lock gate = new();
    private readonly List<Channel<T>> subscribers = [];
    private bool isComplete;

    public async IAsyncEnumerable<T> Subscribe(Func<T> current, [EnumeratorCancellation] CancellationToken cancellation = default)
    {
        // A capacity of one with DropOldest means a Publish never waits for a reader and never
        // fails; an unread value is simply replaced.
        var channel = Channel.CreateBounded<T>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true,
        });
        lock (gate)
        {
            // The current value is written under the same lock that Publish takes, so no published
            // value can come between the snapshot and the registration. After Complete, a new
            // subscriber gets the current value and then the end.
            channel.Writer.TryWrite(current());
            if (isComplete) channel.Writer.TryComplete();
            else subscribers.Add(channel);
        }

        try
        {
            while (await channel.Reader.WaitToReadAsync(cancellation).ConfigureAwait(false))
            {
                while (channel.Reader.TryRead(out var value)) yield return value;
            }
        }
        finally
        {
            // This runs when the loop ends, is cancelled or the enumerator is disposed early, so
            // an abandoned subscriber stops receiving writes.
            lock (gate) subscribers.Remove(channel);
        }
    }

    public void Publish(T value)
    {
        lock (gate)
        {
            foreach (var subscriber in subscribers) subscriber.Writer.TryWrite(value);
        }
    }

    public void Complete()
    {
        lock (gate)
        {
            // The list is cleared after completion, and the flag keeps later subscribers from
            // being added to it.
            isComplete = true;
            foreach (var subscriber in subscribers) subscriber.Writer.TryComplete();
            subscribers.Clear();
        }
    }
}
