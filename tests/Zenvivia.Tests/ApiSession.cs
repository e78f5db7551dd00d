/*
 * Starts the in-process server from StubServerFixture, signs in through a shared HTTP transport
 * with a temporary folder, and exposes an ApiClient built on that sign-in. Disposing releases the
 * transport, stops the server and deletes the folder.
 */
using Zenvivia.Core;

namespace Zenvivia.Tests;

/// <summary>The stand-in started in-process and an <see cref="ApiClient"/> signed in to it (no licence gate).</summary>
public sealed class ApiSession : IAsyncDisposable
{
    private readonly HttpClientTransport transport = new();
    /// <summary>
    /// Each session gets its own temporary folder; it is passed to sign-in and removed recursively
    /// on dispose.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    private ApiSession(StubServerFixture stub) => Stub = stub;

    public StubServerFixture Stub { get; }

    public ApiClient Api { get; private set; } = null!;

    public static async Task<ApiSession> StartAsync()
    {
        var session = new ApiSession(await StubServerFixture.StartAsync());
        var server = ServerAddress.FromUserInput(session.Stub.Address)!;
        var auth = await session.Stub.SignInAsync(server, session.transport, session.folder);
        session.Api = new ApiClient(server, auth, session.transport);
        return session;
    }

    public async ValueTask DisposeAsync()
    {
        transport.Dispose();
        await Stub.DisposeAsync();
        Directory.Delete(folder, true);
    }
}
