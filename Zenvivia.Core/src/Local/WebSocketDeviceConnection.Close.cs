using System.Net.WebSockets;

namespace Zenvivia.Core.Local;

internal sealed partial class WebSocketDeviceConnection
{
    /// <summary>Sends a normal close and lets the socket go; a socket that is already broken is simply disposed.</summary>
    private async Task CloseQuietlyAsync()
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            if (used.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await used.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is WebSocketException or ObjectDisposedException or InvalidOperationException or IOException or OperationCanceledException)
        {
        }
        finally
        {
            used.Dispose();
        }
    }
}
