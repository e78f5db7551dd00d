using Xunit;
using Zenvivia.Core;

namespace Zenvivia.Tests.Agents;

/// <summary>The stand-in started in-process and one signed-in <see cref="ApiClient"/> over it.</summary>
public sealed class AgentsSession : IAsyncDisposable
{
    private readonly HttpClientTransport transport = new();
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    private AgentsSession(StubServerFixture stub) => Stub = stub;

    public StubServerFixture Stub { get; }

    public ApiClient Api { get; private set; } = null!;

    public static async Task<AgentsSession> StartAsync()
    {
        var session = new AgentsSession(await StubServerFixture.StartAsync());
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
