/*
 * Opens a bearer-authenticated WebSocket to a device server and wraps it in a connection that
 * sends and receives whole UTF-8 text messages. Connect failures are sorted into
 * DeviceConnectionException kinds: no answer or a broken link, an HTTP refusal, or a close. Sends
 * are serialised by a one-slot semaphore, while a receive assembles frames up to a size limit.
 * Close sets a one-time flag and completes a task that makes a pending receive fail at once.
 * Failure then reads that flag and the socket's close status to pick the error.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;

namespace Zenvivia.Core.Local;

/// <summary>
/// Callers branch on Kind and Code rather than on the message text.
/// </summary>
public sealed class DeviceConnectionException : Exception {
    /// <summary>
    /// Характер разрыва (отказ сервера / закрытие / обрыв).
    /// </summary>
    public enum Failure {
        Closed,   // соединение закрыто, код закрытия известен
        Rejected, // отказ при установке — код ответа сервера
        Lost      // не добрались до сервера или соединение оборвалось
    }

    public Failure Kind {
        get;
    }

    /// <summary>
    /// Код закрытия, HTTP-код отказа или 0 для обрыва.
    /// </summary>
    public int Code {
        get;
    }

    /// <summary>
    /// Private, so every instance comes from one of the three factories and Kind always matches
    /// Code's meaning.
    /// </summary>
    private DeviceConnectionException(Failure kind, int code, string message) : base(message) {
        Kind = kind;
        Code = code;
    }

    public static DeviceConnectionException Closed(int code) => new ( Failure.Closed, code, $"Сервер закрыл соединение с кодом {code}." );

    public static DeviceConnectionException Rejected(int status) => new ( Failure.Rejected, status, $"Сервер отказал в соединении: {status}." );

    /// <summary>нет ответа от сервера вообще.</summary>
    public static DeviceConnectionException Lost() => new ( Failure.Lost, 0, "Соединение с сервером оборвалось." );
}

public sealed class WebSocketDeviceTransport : IDeviceTransport {
    /// <summary>
    /// 32 MiB, that is 32 × 1024 × 1024 bytes, counted across all frames of one message.
    /// </summary>
    public const int MaximumMessageSize = 33554432;

    // Предел на присоединение — полминуты.
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds( 30 );
    public async Task<IDeviceConnection> ConnectAsync( Uri url, string accessToken, CancellationToken cancellation = default ) {
        ClientWebSocket socket = new ();
        socket.Options.SetRequestHeader( "Authorization", "Bearer " + accessToken );

        // При отказе на обновление до WebSocket нужен ещё и код ответа сервера.
        socket.Options.CollectHttpResponseDetails = true;

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource( cancellation );
        // The linked source stops the attempt either when the caller cancels or when 30 seconds
        // pass.
        timeout.CancelAfter( ConnectTimeout );
        try {
            await socket.ConnectAsync( url, timeout.Token ).ConfigureAwait( false );
            // On success the socket belongs to the connection; on failure it is disposed here.
            return new WebSocketDeviceConnection( socket );
        } catch (Exception error) when ( error is WebSocketException or OperationCanceledException or IOException or InvalidOperationException ) {
            // Статус надо запомнить до освобождения сокета.
            int http = (int) socket.HttpStatusCode;
            socket.Dispose();
            // Only caller cancellation surfaces as cancellation; the timeout alone is reported as
            // a lost or rejected connection.
            if (cancellation.IsCancellationRequested) throw new OperationCanceledException( cancellation );
            // 0 means no HTTP response arrived and 101 means the upgrade was accepted, so neither
            // is a server refusal.
            throw http is 0 or 101 ? DeviceConnectionException.Lost() : DeviceConnectionException.Rejected( http );
        }
    }
}

internal sealed partial class WebSocketDeviceConnection : IDeviceConnection {
    private readonly ClientWebSocket used;
    private readonly SemaphoreSlim sending;
    private readonly TaskCompletionSource closedByDevice;
    private int closed;

    public WebSocketDeviceConnection( ClientWebSocket socket ) {
        used = socket;
        sending = new SemaphoreSlim( 1, 1 );
        closedByDevice = new TaskCompletionSource( TaskCreationOptions.RunContinuationsAsynchronously );
    }

    public async Task SendAsync( string text ) {
        // A connection already closed by Close fails before waiting on the semaphore.
        if (Volatile.Read( ref closed ) is not 0) throw Failure();

        await sending.WaitAsync().ConfigureAwait( false );
        try {
            // Each text goes out as one complete message; the semaphore keeps two sends from
            // interleaving frames.
            await used.SendAsync( new ArraySegment<byte>( Encoding.UTF8.GetBytes( text ) ), WebSocketMessageType.Text, true, CancellationToken.None ).ConfigureAwait( false );
        } catch (Exception error) when ( error is WebSocketException or ObjectDisposedException or InvalidOperationException or IOException ) {
            throw Failure();
        } finally {
            sending.Release();
        }
    }

    public async Task<string> ReceiveAsync() {
        Task<string> reading = ReadFrameAsync();
        // If Close wins the race, the receive fails now instead of waiting on a read that may
        // never finish.
        if (await Task.WhenAny( reading, closedByDevice.Task ).ConfigureAwait( false ) != reading) {
            // The abandoned read may still fault later; observing its exception keeps it from
            // going unobserved.
            _ = reading.ContinueWith( task => task.Exception, TaskScheduler.Default );
            throw Failure();
        }
        return await reading.ConfigureAwait( false );
    }

    private async Task<string> ReadFrameAsync() {
        try {
            using MemoryStream message = new ();
            // A 64 KiB buffer is reused for each frame; the message stream grows until the
            // end-of-message frame arrives.
            byte[] buffer = new byte[ 65536 ];
            ValueWebSocketReceiveResult frame;
            do {
                frame = await used.ReceiveAsync( buffer.AsMemory(), CancellationToken.None ).ConfigureAwait( false );
                // A close frame sets the socket's close status, so Failure reports Closed with the
                // server's code.
                if (frame.MessageType is WebSocketMessageType.Close) throw Failure();
                message.Write( buffer, 0, frame.Count );
                // Checked after each write, so the limit is noticed at most one buffer late; this
                // exception passes the catch below because its type isn't in the filter.
                if (message.Length > WebSocketDeviceTransport.MaximumMessageSize) {
                    Close();
                    throw DeviceConnectionException.Lost();
                }
            } while (!frame.EndOfMessage);
            // GetBuffer avoids copying the stream, and the explicit length skips its unused
            // capacity.
            return Encoding.UTF8.GetString( message.GetBuffer(), 0, (int) message.Length );
        } catch (Exception error) when ( error is WebSocketException or ObjectDisposedException or InvalidOperationException or IOException or OperationCanceledException ) {
            throw Failure();
        }
    }

    public void Close() {
        // The exchange makes Close run once, however many callers race; the returned task isn't
        // awaited, so Close doesn't block.
        if (Interlocked.Exchange( ref closed, 1 ) is not 0) return;
        closedByDevice.TrySetResult();
        _ = CloseQuietlyAsync();
    }

    private DeviceConnectionException Failure() {
        // A local close with no close status from the server is reported as a normal closure, code
        // 1000, not as a lost link.
        if (Volatile.Read( ref closed ) is not 0 && used.CloseStatus == null) return DeviceConnectionException.Closed( (int) WebSocketCloseStatus.NormalClosure );

        return used.CloseStatus is { } status ? DeviceConnectionException.Closed( (int) status ) : DeviceConnectionException.Lost();
    }
}
