/*
 * Maintains one persistent device connection to the server for as long as the link is started.
 * RunAsync loops over ConnectOnceAsync, which gets an access token, registers the device when the
 * stored record no longer matches, opens the transport, completes a signed handshake and then
 * reads server messages until the connection ends. Each way a connection can end becomes an
 * Ending, which RunAsync turns into a final state, a token refresh or a backoff delay. Public
 * operations, the connect loop, the heartbeat loop and outbox flushing are all submitted to the
 * same queue and share the connection, the generation counter and the timestamps. Incoming calls
 * and cancellations go out through Events, and state changes go out through States.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Local;

/// <summary>
/// Keeps this computer connected to the server for the signed-in account and relays the server's
/// action calls to the Device Host.
/// </summary>
public sealed class DeviceLink : IAsyncDisposable
{
    /// <summary>
    /// Settings read at construction; Device is only the starting description, which
    /// SetCapabilitiesAsync later replaces in the device field.
    /// </summary>
    public sealed record Configuration
    {
        public required ServerAddress Server { get; init; }

        /// <summary>Operating system, app version, and capabilities of this device.</summary>
        public required DeviceDescription Device { get; init; }

        /// <summary>
        /// Turns an attempt count into a backoff delay; RunAsync passes the count of consecutive
        /// failures, or int.MaxValue after the connection was replaced.
        /// </summary>
        public ReconnectPolicy Reconnect { get; init; } = new();

        /// <summary>Time allowed, after the connection opens, for the handshake to complete.</summary>
        public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(20);

        /// <summary>Heartbeat interval used when the server's ready message suggests none.</summary>
        public TimeSpan DefaultHeartbeat { get; init; } = TimeSpan.FromSeconds(25);
    }

    private readonly Configuration configuration;
    private readonly IAccessTokenProvider tokens;
    private readonly DeviceKey deviceKey;
    private readonly IDeviceTransport transport;
    private readonly DeviceRegistrar registrar;
    private readonly string recordPath;
    private readonly Outbox outbox;
    private readonly SerialQueue queue = new();
    private readonly LatestBroadcast<LinkState> observers = new();
    private readonly Channel<Event> events =
        Channel.CreateUnbounded<Event>(new UnboundedChannelOptions { SingleReader = true });

    /// <summary>
    /// Volatile because State reads it directly, outside the queue; every write goes through
    /// Publish.
    /// </summary>
    private volatile LinkState state = new LinkState.Stopped();
    private CancellationTokenSource? run;
    private CancellationTokenSource? heartbeat;
    private IDeviceConnection? connection;
    /// <summary>
    /// Incremented each time a connection opens; loops and flushes capture it as mine and stop once
    /// it differs, so work tied to an older connection cannot act on a newer one.
    /// </summary>
    private int generation;
    private DeviceRecord? storedRecord;
    private DeviceDescription device;
    /// <summary>
    /// Set by SetCapabilitiesAsync so that RunAsync reconnects at once without counting the closure
    /// as a failed attempt.
    /// </summary>
    private bool restartRequested;
    /// <summary>
    /// Keeps a second flush from starting while one is awaiting a send, which would replay the same
    /// pending items twice.
    /// </summary>
    private bool isFlushing;
    /// <summary>
    /// Times of the last received message and the last successful send, which BeatAsync compares
    /// against the heartbeat interval.
    /// </summary>
    private long lastReceived = Stopwatch.GetTimestamp();
    private long lastSent = Stopwatch.GetTimestamp();

    public DeviceLink(
        Configuration configuration,
        IAccessTokenProvider tokens,
        DeviceKey deviceKey,
        IDeviceTransport transport,
        IHttpTransport http,
        string storageDirectory)
    {
        this.configuration = configuration;
        device = configuration.Device;
        this.tokens = tokens;
        this.deviceKey = deviceKey;
        this.transport = transport;
        registrar = new DeviceRegistrar(configuration.Server, http, tokens);
        recordPath = Path.Combine(storageDirectory, "device.json");
        outbox = new Outbox(Path.Combine(storageDirectory, "outbox"));
        try
        {
            storedRecord = LocalStorage.Read(recordPath, DeviceRecord.FromJson);
        }
        catch (LocalStorageException)
        {
            // A damaged leftover simply forces a fresh registration.
        }
    }

    /// <summary>Live events of the link itself. Read only by the Device Host.</summary>
    public ChannelReader<Event> Events => events.Reader;

    public LinkState State => state;

    /// <summary>
    /// Unlike State, this read is queued, so it sees the state after every operation submitted
    /// before it.
    /// </summary>
    public Task<LinkState> CurrentStateAsync() => queue.Run(() => state);

    public IAsyncEnumerable<LinkState> States(CancellationToken cancellation = default) =>
        observers.Subscribe(() => state, cancellation);

    /// <summary>
    /// The remembered record only while it still describes this server, key and device; null otherwise.
    /// </summary>
    public Task<DeviceRecord?> RecordAsync() => queue.Run(Record);

    private DeviceRecord? Record()
    {
        var record = storedRecord;
        return record is null || !record.RegisteredFor.DescribesSameDevice(Registration)
            ? null
            : record;
    }

    /// <summary>Advertise a changed capability set. A connection in progress is ended so the next
    /// handshake carries the current set.</summary>
    public Task SetCapabilitiesAsync(IReadOnlyList<string> capabilities) => queue.Run(() =>
    {
        // An unchanged set, in the same order, is a no-op and leaves the connection alone.
        if (capabilities.SequenceEqual(device.Capabilities)) return;
        device = device with { Capabilities = [.. capabilities] };
        // When the link is stopped or offline, nothing is closed; the next ConnectOnceAsync reads
        // the new set through Registration anyway.
        if (run is not null && state is LinkState.Online or LinkState.Connecting)
        {
            restartRequested = true;
            // Closing ends the current attempt; RunAsync then sees restartRequested, resets
            // attempt and reconnects without publishing Offline.
            connection?.Close();
        }
    });

    public Task StartAsync() => queue.Run(() =>
    {
        // A second start while a run exists does nothing.
        if (run is not null) return;
        var cancellation = new CancellationTokenSource();
        run = cancellation;
        // The connect loop is queued without being awaited, so StartAsync completes once the run
        // is set up, not when the loop ends.
        _ = queue.Run(() => RunAsync(cancellation));
    });

    public Task StopAsync() => queue.Run(() =>
    {
        // Cancelling makes Finish in this run skip publishing, so Stopped remains the final state.
        run?.Cancel();
        run = null;
        DropConnection();
        Publish(new LinkState.Stopped());
    });

    public async ValueTask DisposeAsync()
    {
        // Stopping first lets the last state reach subscribers before the broadcast and event
        // channel are completed; later TryWrite calls on the channel then return false.
        await StopAsync().ConfigureAwait(false);
        observers.Complete();
        events.Writer.TryComplete();
    }

    /// <summary>Send traffic that depends on the open connection; failure is reported, never thrown,
    /// because the connection can close between the callers decision and the write.</summary>
    internal Task<bool> SendAsync(JsonNode message) => queue.Run(() => SendOnQueueAsync(message));

    /// <summary>Durable delivery: sent now when the server is reached, journalled until its expiry
    /// otherwise.</summary>
    internal Task DeliverAsync(JsonNode message, DateTimeOffset expiresAt) => queue.Run(async () =>
    {
        // The message is journalled before any send, so it outlives a connection loss or relaunch
        // until it is sent or expires.
        try
        {
            outbox.Enqueue(WireJson.Text(message), expiresAt);
        }
        catch (LocalStorageException)
        {
            // Nothing can be remembered, so the best effort of one immediate delivery is made.
            await SendOnQueueAsync(message);
            // The flush is skipped because nothing was added to the journal.
            return;
        }

        // Does nothing unless Online; otherwise the item waits for the flush that follows the next
        // completed handshake.
        await FlushOutboxAsync();
    });

    /// <summary>
    /// Returns false without sending unless the link is Online with a live connection; a failed
    /// send also yields false through TransmitAsync.
    /// </summary>
    private async Task<bool> SendOnQueueAsync(JsonNode message) =>
        state is LinkState.Online && connection is { } current &&
            await TransmitAsync(WireJson.Text(message), current);

    /// <summary>
    /// Rebuilt on every read from the current device, so comparing two reads detects a capability
    /// change made in between.
    /// </summary>
    private DeviceRecord.Registration Registration =>
        new(configuration.Server.Origin.AbsoluteUri, deviceKey.PublicKey, device, 1);

    private async Task RunAsync(CancellationTokenSource cancellation)
    {
        var token = cancellation.Token;
        // attempt counts consecutive failures for backoff, and refreshedInARow counts token
        // refreshes since the last completed handshake; the onReady callback resets both.
        var attempt = 0;
        var refreshedInARow = 0;
        while (!token.IsCancellationRequested)
        {
            Publish(new LinkState.Connecting());
            var ending = await ConnectOnceAsync(token, () =>
            {
                attempt = 0;
                refreshedInARow = 0;
            });

            // A stop during the attempt leaves the state exactly as StopAsync published it.
            if (token.IsCancellationRequested) return;
            if (restartRequested)
            {
                // A capability refresh: don't charge a reconnect.
                restartRequested = false;
                attempt = 0;
                continue;
            }

            var reason = OfflineReason.Unreachable;
            TimeSpan? delay = null;
            string? staleToken = null;
            switch (ending)
            {
                case Ending.SignedOut:
                    Finish(new LinkState.SignedOut(), cancellation);
                    return;
                case Ending.Disabled:
                    Finish(new LinkState.Disabled(), cancellation);
                    return;
                case Ending.UpdateRequired:
                    Finish(new LinkState.UpdateRequired(), cancellation);
                    return;
                // A 403 on upgrade is first treated like a stale token; if it comes again after a
                // refresh, the device is taken as disabled.
                case Ending.ForbiddenBeforeUpgrade f:
                    if (refreshedInARow > 0)
                    {
                        Finish(new LinkState.Disabled(), cancellation);
                        return;
                    }

                    staleToken = f.Token;
                    break;
                case Ending.TokenRejected t:
                    staleToken = t.Token;
                    break;
                case Ending.Replaced:
                    reason = OfflineReason.Replaced;
                    // A replacement ignores the current count and uses the policy's delay for
                    // int.MaxValue attempts.
                    delay = configuration.Reconnect.Delay(int.MaxValue);
                    break;
                case Ending.Lost lost:
                    reason = lost.Reason;
                    break;
            }

            // Example: the first rejection sets refreshedInARow to 1 and retries at once without
            // publishing Offline; if the next attempt is rejected again before reaching Ready, the
            // counter becomes 2 and the loop falls through to the backoff delay.
            if (staleToken is not null)
            {
                try
                {
                    // The returned token is not kept; ConnectOnceAsync asks the provider again on
                    // the next pass.
                    await tokens.AccessTokenAfterRejectionAsync(staleToken, token);
                }
                catch (SignedOutException)
                {
                    Finish(new LinkState.SignedOut(), cancellation);
                    return;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Any other failure is just another offline reason; keep trying.
                }

                if (token.IsCancellationRequested) return;
                if (++refreshedInARow == 1) continue; // the single retry with a fresh sign-in
            }

            // Example: after a Lost ending with attempt 0, the wait is Reconnect.Delay(0) and
            // attempt becomes 1; the Offline state carries the time of the next try.
            var due = delay ?? configuration.Reconnect.Delay(attempt);
            attempt++;
            Publish(new LinkState.Offline(DateTimeOffset.UtcNow + due, reason));
            try
            {
                await Task.Delay(due, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// End the run with a final state, unless a stop from outside has already cancelled it.
    /// </summary>
    private void Finish(LinkState final, CancellationTokenSource cancellation)
    {
        // A stop has already published Stopped, which must stay the final state.
        if (cancellation.IsCancellationRequested) return;
        // The reference check keeps a newer run, started after this one, from being cleared.
        if (ReferenceEquals(run, cancellation)) run = null;
        Publish(final);
    }

    /// <summary>
    /// How a single connection attempt ended; RunAsync decides from it whether to finish, refresh
    /// the token or back off.
    /// </summary>
    private abstract record Ending
    {
        public sealed record SignedOut : Ending;

        public sealed record Disabled : Ending;

        public sealed record UpdateRequired : Ending;

        public sealed record TokenRejected(string Token) : Ending;

        public sealed record ForbiddenBeforeUpgrade(string Token) : Ending;

        public sealed record Replaced : Ending;

        public sealed record Lost(OfflineReason Reason) : Ending;
    }

    private async Task<Ending> ConnectOnceAsync(CancellationToken cancellation, Action onReady)
    {
        string token;
        try
        {
            token = await tokens.AccessTokenAsync(cancellation);
        }
        catch (SignedOutException)
        {
            return new Ending.SignedOut();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure other than sign-out while getting a token counts as the server being
            // unreachable.
            return new Ending.Lost(OfflineReason.Unreachable);
        }

        // Cleared here so that only a capability change made during this attempt triggers a free
        // restart.
        restartRequested = false;
        var registration = Registration;
        var record = storedRecord;
        // Exact equality with the current registration is required; any change in server, key or
        // description leads to a new registration.
        if (record is null || record.RegisteredFor != registration)
        {
            try
            {
                record = await registrar.RegisterAsync(registration.Description, deviceKey.PublicKey, cancellation);
            }
            catch (RegistrationException failure)
            {
                return failure.Kind switch
                {
                    RegistrationException.Failure.SignedOut => new Ending.SignedOut(),
                    RegistrationException.Failure.Forbidden => new Ending.Disabled(),
                    RegistrationException.Failure.UpdateRequired => new Ending.UpdateRequired(),
                    RegistrationException.Failure.Unreachable => new Ending.Lost(OfflineReason.Unreachable),
                    _ => new Ending.Lost(OfflineReason.ServerError),
                };
            }
            catch (OperationCanceledException)
            {
                return new Ending.Lost(OfflineReason.Unreachable);
            }

            // The in-memory record is updated even when writing it to disk fails.
            storedRecord = record;
            try
            {
                // Keep the registration across relaunch. Storage being unavailable only costs a
                // fresh registration later: the connection still works.
                LocalStorage.Write(record.Json, recordPath);
            }
            catch (LocalStorageException)
            {
            }
        }

        if (cancellation.IsCancellationRequested) return new Ending.Lost(OfflineReason.Unreachable);
        IDeviceConnection opened;
        try
        {
            opened = await transport.ConnectAsync(record.ConnectUrl, token, cancellation);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failure to open is classified the same way as a failure while open, using the
            // token that was offered.
            return EndingFor(ex, token);
        }

        if (cancellation.IsCancellationRequested)
        {
            // A connection that opened after a stop is closed and never installed.
            opened.Close();
            return new Ending.Lost(OfflineReason.Unreachable);
        }

        // Installing the connection under a new generation marks any older heartbeat or flush as
        // stale.
        generation++;
        var mine = generation;
        connection = opened;
        try
        {
            var heartbeatInterval = await HandshakeAsync(opened, record, registration.Description);
            // A capability change during the handshake makes the negotiated description outdated,
            // so the connection is abandoned instead of being reported Online.
            if (cancellation.IsCancellationRequested || generation != mine ||
                registration != Registration)
            {
                return new Ending.Lost(OfflineReason.Unreachable);
            }

            // Only a completed handshake resets the backoff and refresh counters.
            onReady();
            lastReceived = Stopwatch.GetTimestamp();
            lastSent = Stopwatch.GetTimestamp();
            Publish(new LinkState.Online());
            events.Writer.TryWrite(new Event.Connected(record));
            StartHeartbeat(heartbeatInterval, mine);
            // Pending outbox items are replayed before the first server message is read.
            await FlushOutboxAsync();

            while (true)
            {
                var text = await opened.ReceiveAsync();
                // Another connection has taken over; this loop ends without acting on the message.
                if (generation != mine) return new Ending.Lost(OfflineReason.Unreachable);
                lastReceived = Stopwatch.GetTimestamp();
                // Messages are handled one at a time in arrival order; the loop is left only
                // through the generation check or an exception.
                await HandleAsync(ServerMessage.Parse(text), opened);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return EndingFor(ex, token);
        }
        finally
        {
            opened.Close();
            // A newer connection's fields are left alone when this one is stale.
            if (generation == mine) ClearConnection();
        }
    }

    private Ending EndingFor(Exception error, string token)
    {
        // Only DeviceConnectionException carries a kind and a code; anything else counts as
        // unreachable.
        if (error is not DeviceConnectionException connectionFailure)
        {
            return new Ending.Lost(OfflineReason.Unreachable);
        }

        switch (connectionFailure.Kind)
        {
            case DeviceConnectionException.Failure.Closed:
                // Close codes map as follows: 4401 retries with a refreshed token, 4403 forgets
                // the record and disables, 4409 means replaced, 4426 requires an update, and
                // anything else is a plain loss.
                switch (connectionFailure.Code)
                {
                    case 4401:
                        return new Ending.TokenRejected(token);
                    case 4403:
                        ForgetRecord();
                        return new Ending.Disabled();
                    case 4409:
                        return new Ending.Replaced();
                    case 4426:
                        return new Ending.UpdateRequired();
                    default:
                        return new Ending.Lost(OfflineReason.Unreachable);
                }
            case DeviceConnectionException.Failure.Rejected:
                // Upgrade rejections: 401 refreshes the token, 403 gets one refresh before being
                // taken as disabled, 404 forgets the record so the next attempt registers again,
                // 426 requires an update, and anything else is a server error.
                switch (connectionFailure.Code)
                {
                    case 401:
                        return new Ending.TokenRejected(token);
                    case 403:
                        return new Ending.ForbiddenBeforeUpgrade(token);
                    case 404:
                        ForgetRecord();
                        return new Ending.Lost(OfflineReason.ServerError);
                    case 426:
                        return new Ending.UpdateRequired();
                    default:
                        return new Ending.Lost(OfflineReason.ServerError);
                }
            default:
                return new Ending.Lost(OfflineReason.Unreachable);
        }
    }

    private void ForgetRecord()
    {
        // Clearing the field is enough to force registration on the next connect; a failed file
        // delete is ignored.
        storedRecord = null;
        try
        {
            File.Delete(recordPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <returns>The server-suggested heartbeat interval once ready.</returns>
    private async Task<TimeSpan> HandshakeAsync(
        IDeviceConnection opened, DeviceRecord record, DeviceDescription description)
    {
        // If HandshakeTimeout passes first, the watchdog closes the connection; cancelling it in
        // finally makes the continuation see a cancelled delay and leave the connection open.
        using var watchdog = new CancellationTokenSource();
        _ = Task.Delay(configuration.HandshakeTimeout, watchdog.Token).ContinueWith(
            t =>
            {
                if (!t.IsCanceled) opened.Close();
            },
            TaskScheduler.Default);
        try
        {
            var helloSent = false;
            while (true)
            {
                switch (ServerMessage.Parse(await opened.ReceiveAsync()))
                {
                    // Only the first challenge is answered; the signed text ties the device id to
                    // the server's nonce.
                    case ServerMessage.Challenge challenge when !helloSent:
                        var signature = deviceKey.Sign(
                            "zenvivia-device-hello/v1\n" + record.Id + "\n" + challenge.Nonce);
                        await opened.SendAsync(WireJson.Text(
                            DeviceMessage.Hello(description.AppVersion, description.Capabilities, signature)));
                        helloSent = true;
                        break;
                    case ServerMessage.Challenge:
                        break;
                    // A Ready that arrives before the hello, like any message kind without a case
                    // here, is ignored and reading continues.
                    case ServerMessage.Ready ready when helloSent:
                        if (ready.DeviceId != record.Id) throw DeviceConnectionException.Lost();
                        // Example: a Heartbeat of 30 gives 30 seconds; null, zero or a negative
                        // value falls back to DefaultHeartbeat, which is 25 seconds unless
                        // configured otherwise.
                        return ready.Heartbeat is > 0
                            ? TimeSpan.FromSeconds(ready.Heartbeat.Value)
                            : configuration.DefaultHeartbeat;
                    case ServerMessage.Ping:
                        // The server may ping at any moment; answer it.
                        await opened.SendAsync(WireJson.Text(DeviceMessage.Pong));
                        break;
                }
            }
        }
        finally
        {
            watchdog.Cancel();
        }
    }

    private async Task HandleAsync(ServerMessage message, IDeviceConnection opened)
    {
        switch (message)
        {
            case ServerMessage.Ping:
                // A failed pong needs no handling here, because TransmitAsync has already
                // swallowed the error.
                await TransmitAsync(WireJson.Text(DeviceMessage.Pong), opened);
                break;
            case ServerMessage.Call call:
                // The channel is unbounded, so TryWrite fails only after DisposeAsync has
                // completed it.
                events.Writer.TryWrite(new Event.Call(call.Value));
                break;
            case ServerMessage.Cancel cancel:
                events.Writer.TryWrite(new Event.Cancel(cancel.Id));
                break;
            default:
                // Other kinds belong to connection establishment and mean nothing to an open link.
                break;
        }
    }

    private void StartHeartbeat(TimeSpan interval, int mine)
    {
        // Any earlier heartbeat loop is stopped so that only the newest one keeps running.
        heartbeat?.Cancel();
        var cancellation = new CancellationTokenSource();
        heartbeat = cancellation;
        _ = queue.Run(async () =>
        {
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    // Example: with a 25 second interval, the loop wakes every 12.5 seconds.
                    await Task.Delay(interval / 2, cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // A false result, from a stale generation, no connection or a silent connection,
                // ends this loop; the next connection starts its own.
                if (!await BeatAsync(interval, mine)) return;
            }
        });
    }

    private async Task<bool> BeatAsync(TimeSpan interval, int mine)
    {
        if (mine != generation || connection is not { } current) return false;
        // Example: with a 25 second interval, 75 seconds without any received message closes the
        // connection.
        if (Stopwatch.GetElapsedTime(lastReceived) >= interval * 3)
        {
            // Three intervals of silence: the connection is taken as gone, and reconnecting is
            // cheaper than holding a half-open socket.
            current.Close();
            return false;
        }

        // A ping goes out only when nothing else was sent for half an interval, so regular traffic
        // stands in for it.
        if (Stopwatch.GetElapsedTime(lastSent) >= interval / 2)
        {
            await TransmitAsync(WireJson.Text(DeviceMessage.Ping), current);
        }

        return true;
    }

    private async Task<bool> TransmitAsync(string text, IDeviceConnection target)
    {
        try
        {
            await target.SendAsync(text);
            // Only a completed send counts toward lastSent.
            lastSent = Stopwatch.GetTimestamp();
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The read loop observes the same failure and ends the connection.
            return false;
        }
    }

    private async Task FlushOutboxAsync()
    {
        if (isFlushing) return;
        isFlushing = true;
        try
        {
            // The outer loop rereads the journal after each pass, so items added during a pass are
            // sent as well.
            while (state is LinkState.Online && connection is { } current)
            {
                // Replay in submission order; an item is removed only after it was handed to the
                // transport.
                var mine = generation;
                var pending = outbox.Pending();
                if (pending.Count == 0) return;
                foreach (var item in pending)
                {
                    // Stops on a newer connection or a failed send; unsent items stay in the
                    // journal for the next flush.
                    if (generation != mine || !await TransmitAsync(item.Text, current)) return;
                    outbox.Remove(item);
                }
            }
        }
        finally
        {
            isFlushing = false;
        }
    }

    private void DropConnection()
    {
        connection?.Close();
        ClearConnection();
    }

    /// <summary>
    /// Only the fields are reset here; closing the connection is left to the caller.
    /// </summary>
    private void ClearConnection()
    {
        heartbeat?.Cancel();
        heartbeat = null;
        connection = null;
    }

    private void Publish(LinkState updated)
    {
        // Equal states are not republished, so subscribers see only changes.
        if (updated == state) return;
        state = updated;
        observers.Publish(updated);
    }

    /// <summary>
    /// Written by the read loop and by ConnectOnceAsync, and read through the single reader that
    /// the channel allows.
    /// </summary>
    public abstract record Event
    {
        /// <summary>A connection to the server was established.</summary>
        public sealed record Connected(DeviceRecord Record) : Event;

        /// <summary>The server made an action call available.</summary>
        public sealed record Call(ActionCall Value) : Event;

        /// <summary>The server cancelled a call.</summary>
        public sealed record Cancel(string CallId) : Event;
    }
}
