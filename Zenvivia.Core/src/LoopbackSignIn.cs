using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Zenvivia.Core;

/// <summary>
/// Signs in through the default browser: a one-off ephemeral listener is opened, the browser sends the user
/// to the server, and the server sends the user back to <c>127.0.0.1</c> with the result.
/// </summary>
/// <remarks>
/// The browser is the only place where a person can be asked for their password: that is the
/// whole point of it being a separate program rather than a box drawn into this one. The listener
/// answers the callback with a page that says sign-in is done.
/// </remarks>
public sealed class LoopbackSignInPresenter(Action<Uri> openBrowser) : IWebSignInPresenter
{
    public IWebSignIn Begin() => new LoopbackSignIn(openBrowser);
}

internal sealed class LoopbackSignIn : IWebSignIn
{
    private const int RequestLimit = 16 * 1024;

    private readonly Action<Uri> openBrowser;
    private readonly TcpListener listener;

    public LoopbackSignIn(Action<Uri> openBrowser)
    {
        this.openBrowser = openBrowser;
        // Port 0 lets the system pick a free port, and the redirect address carries that port.
        listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        RedirectUri = OAuthClient.LoopbackRedirectUri(((IPEndPoint)listener.LocalEndpoint).Port);
    }

    public string RedirectUri { get; }

    public async Task<Uri> AuthenticateAsync(Uri authorizationUrl, CancellationToken cancellation)
    {
        try
        {
            openBrowser(authorizationUrl);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            throw new SignInException(SignInFailure.Presentation, inner: error);
        }

        try
        {
            while (true)
            {
                // Each connection is closed after one response. The loop ends only on the callback
                // or on cancellation.
                using var client = await listener.AcceptTcpClientAsync(cancellation).ConfigureAwait(false);
                var callback = await ServeAsync(client, cancellation).ConfigureAwait(false);
                if (callback is not null)
                {
                    return callback;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelling while waiting for the browser is reported as Cancelled, not as an error.
            throw new SignInException(SignInFailure.Cancelled);
        }
    }

    /// <summary>
    /// Takes one connection: reads the request, and returns its target when it is the callback page,
    /// or ignores a stray request (a favicon, a probe) and carries on listening.
    /// </summary>
    private async Task<Uri?> ServeAsync(TcpClient client, CancellationToken cancellation)
    {
        client.ReceiveTimeout = client.SendTimeout = 5_000;
        var stream = client.GetStream();
        // Socket timeouts do not apply to async reads, so the request line gets its own deadline.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(5_000);
        string? target;
        try
        {
            target = await ReadRequestTargetAsync(stream, deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // A connection that sends no request line in time is dropped and listening continues.
            return null;
        }
        // The relative target is resolved against the redirect address, so the result keeps the
        // loopback host and port.
        var callback = target is null ? null : new Uri(new Uri(RedirectUri), target);
        // Only this path counts. Anything else gets an empty 404 and listening continues.
        var isCallback = callback is not null && callback.AbsolutePath == "/oauth/callback";

        var body = isCallback
            ? Page("Вход выполнен", "Можно закрыть эту вкладку и вернуться в Нейроключ.")
            : string.Empty;
        var bytes = Encoding.UTF8.GetBytes(body);
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {(isCallback ? "200 OK" : "404 Not Found")}\r\n" +
            "Content-Type: text/html; charset=utf-8\r\n" +
            $"Content-Length: {bytes.Length}\r\n" +
            "Cache-Control: no-store\r\n" +
            "Referrer-Policy: no-referrer\r\n" +
            "Connection: close\r\n\r\n");

        try
        {
            // The page is written before returning, so the browser shows it before the listener
            // stops.
            await stream.WriteAsync(head, cancellation).ConfigureAwait(false);
            await stream.WriteAsync(bytes, cancellation).ConfigureAwait(false);
            await stream.FlushAsync(cancellation).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // The page going unread is not the sign-in’s problem.
        }

        return isCallback ? callback : null;
    }

    /// <summary>Reads the request line, up to LF, and returns the request target when it is a GET.</summary>
    private static async Task<string?> ReadRequestTargetAsync(NetworkStream stream, CancellationToken cancellation)
    {
        // A request line longer than 16 KiB is cut there. If what remains does not parse as three
        // parts, the request is treated as stray.
        var buffer = new byte[RequestLimit];
        var filled = 0;
        try
        {
            while (filled < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(filled), cancellation).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                filled += read;
                if (buffer.AsSpan(0, filled).IndexOf((byte)'\n') >= 0)
                {
                    break;
                }
            }
        }
        catch (IOException)
        {
            return null;
        }

        // Trim drops the CR of a CRLF ending.
        var line = Encoding.ASCII.GetString(buffer, 0, filled).Split('\n')[0].Trim();
        var parts = line.Split(' ');
        // Example: "GET /oauth/callback?code=x&state=y HTTP/1.1" yields
        // "/oauth/callback?code=x&state=y". Absolute-form targets are refused.
        return parts is [var method, var target, _] && method == "GET" && target.StartsWith('/') ? target : null;
    }

    private static string Page(string title, string text) =>
        "<!doctype html><html lang=\"ru\"><head><meta charset=\"utf-8\">" +
        "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
        $"<title>{title}</title><style>" +
        "body{font-family:system-ui,-apple-system,'Segoe UI',sans-serif;background:#1c1e25;color:#fafafa;" +
        "display:flex;min-height:100vh;margin:0;align-items:center;justify-content:center;text-align:center}" +
        "h1{font-size:22px;font-weight:600;margin:0 0 8px}" +
        $"p{{color:#99a1af;margin:0}}</style></head><body><div><h1>{title}</h1><p>{text}</p></div></body></html>";

    public ValueTask DisposeAsync()
    {
        // Stopping releases the port; this runs when the await using in SignInAsync ends.
        listener.Stop();
        return ValueTask.CompletedTask;
    }
}
