using Zenvivia.Core;

namespace Zenvivia.Tests.Chat;

/// <summary>The stand-in started in-process and a client signed in to it, behind the licence check
/// the code itself offers for tests (<see cref="LicenseSetup.NotRequired"/>).</summary>
public sealed class ChatSession : IAsyncDisposable
{
    private readonly HttpClientTransport transport = new();
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    private ChatSession(StubServerFixture stub) => Stub = stub;

    public StubServerFixture Stub { get; }
    public ApiClient Api { get; private set; } = null!;
    public LicenseGate Gate { get; private set; } = null!;
    /// <summary>The responder the app hands voice mode, so the speech headers stay readable.</summary>
    public Zenvivia.Core.Chat.ApiResponder Responder => Zenvivia.Core.Chat.ApiResponses.Over(Api.Server, Auth, transport, Gate);
    public Authenticator Auth { get; private set; } = null!;

    public static async Task<ChatSession> StartAsync()
    {
        var session = new ChatSession(await StubServerFixture.StartAsync());
        var server = ServerAddress.FromUserInput(session.Stub.Address)!;
        session.Auth = await session.Stub.SignInAsync(server, session.transport, session.folder);
        var licence = await LicenseSetup.NotRequired.Runtime(server, session.transport).RefreshAsync(() => DateTimeOffset.UtcNow);
        session.Gate = new LicenseGate { AllowsWork = licence.AllowsWork };
        session.Api = new ApiClient(server, session.Auth, session.transport, session.Gate);
        return session;
    }

    /// <summary>Waits until the condition holds (models settle their streams in the background).</summary>
    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not come true in time.");
            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        transport.Dispose();
        await Stub.DisposeAsync();
        Directory.Delete(folder, true);
    }
}
