namespace Zenvivia.Core.Local;

/// <summary>Opens the device channel to the server.</summary>
public interface IDeviceTransport
{
    Task<IDeviceConnection> ConnectAsync(Uri url, string accessToken, CancellationToken cancellation = default);
}

/// <summary>One open device channel carrying text messages.</summary>
public interface IDeviceConnection
{
    Task SendAsync(string text);

    Task<string> ReceiveAsync();

    void Close();
}
