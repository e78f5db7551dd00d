using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zenvivia.UI.App;

/// <summary>
/// Keeps starting the application from opening a second window: the first launch owns a named mutex and listens on a named pipe.
/// A repeated launch sends its command line over that pipe and does not become an instance itself. Connection time is bounded so a silent holder cannot stall it. The pipe is created for the current user only, so connections from other local users are refused and no other account can steer actions at the running session.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly string pipeName;

    private readonly Mutex mutex;

    private readonly CancellationTokenSource stopping = new();

    private SingleInstance(string pipeName, Mutex mutex)
    {
        this.pipeName = pipeName;
        this.mutex = mutex;
    }

    /// <summary>
    /// The invocation of a later launch handed to the retained instance, as the new application's own command-line arguments.
    /// </summary>
    public event Action<string[]>? Activated;

    /// <summary>
    /// The default name both halves derive. It is built from the user's name and domain, so a second launch converges on the instance that user already owns and two accounts each own their own instance.
    /// </summary>
    public static string DefaultName()
    {
        // The separator keeps the parts apart, so user "ab" in domain "c" and user "a" in domain
        // "bc" hash to different names.
        var identity = Encoding.UTF8.GetBytes(Environment.UserName + "|" + Environment.UserDomainName);
        var hash = SHA256.HashData(identity);
        // Only the first 8 bytes of the digest are kept, giving 16 lowercase hex characters, so
        // every name is "Zenvivia-" plus 16 characters.
        return "Zenvivia-" + Convert.ToHexStringLower(hash.AsSpan(0, 8));
    }

    /// <summary>
    /// Claims this launch as the instance, or hands its invocation to the one already running.
    /// The mutex name and the pipe name may be given separately; the pipe defaults to the mutex name.
    /// The invocation is delivered as the new application's own arguments.
    /// Connection time is bounded by the timeout, three seconds unless given. A launch that hands off its arguments gets null back.
    /// </summary>
    public static SingleInstance? Acquire(string[] arguments, string? name = null, string? pipe = null, TimeSpan? timeout = null)
    {
        name ??= DefaultName();
        pipe ??= name;

        // The launch holds the mutex only when this call created it; false means another process
        // already owns the name.
        var mutex = new Mutex(true, name, out var owned);
        if (owned)
        {
            var instance = new SingleInstance(pipe, mutex);
            instance.ListenAsync();
            return instance;
        }

        // A launch that found the name taken closes its handle before sending, so it never keeps
        // the name alive while waiting on the pipe.
        mutex.Dispose();
        Send(pipe, arguments, timeout ?? TimeSpan.FromSeconds(3));
        return null;
    }

    private static void Send(string name, string[] arguments, TimeSpan timeout)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", name, PipeDirection.Out);
            client.Connect(timeout);
            // The whole invocation goes as one JSON array with no length prefix; the listener
            // reads until this client closes, which happens when the using block ends.
            var message = JsonSerializer.SerializeToUtf8Bytes(arguments);
            client.Write(message);
            client.Flush();
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException or ArgumentException or PlatformNotSupportedException)
        {
            // The holder left, is busy past the window, or cannot be reached from this account; the hand-off is dropped.
        }
    }

    private async Task ListenAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                // A fresh server stream per connection, with one instance allowed, serves one
                // request at a time; disposing it each round frees the name for the next.
                await using var pipe = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stopping.Token).ConfigureAwait(false);

                using var buffer = new MemoryStream();
                // The read ends only when the sender closes its end, so a message is everything
                // the client wrote before disposing.
                await pipe.CopyToAsync(buffer, stopping.Token).ConfigureAwait(false);
                // A body of JSON null yields null and raises nothing.
                var arguments = JsonSerializer.Deserialize<string[]>(buffer.ToArray());
                if (arguments is not null)
                {
                    // After ConfigureAwait(false) this can run off the UI thread, so handlers must
                    // marshal any UI work themselves.
                    Activated?.Invoke(arguments);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception exception) when (exception is IOException or JsonException)
            {
                // A connection that fails or carries malformed bytes is one bad request, not a reason to stop listening.
            }
            catch (Exception exception) when (exception is ArgumentException or PlatformNotSupportedException or UnauthorizedAccessException)
            {
                // A bad pipe name, an unsupported platform, or a refused security descriptor fails every iteration the same way, so retrying would only spin the loop.
                break;
            }
        }
    }

    public void Dispose()
    {
        // Cancelling first ends the pending wait for a connection, so the listener leaves through
        // OperationCanceledException.
        stopping.Cancel();
        try
        {
            // Only the thread that created the owned mutex may release it; a Dispose from any
            // other thread ends up in the catch.
            mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // The calling thread does not own the mutex.
        }
        mutex.Dispose();
    }
}
