using Zenvivia.Core;
using Zenvivia.Core.Local;
using Zenvivia.UI.App;

namespace Zenvivia.Tests.Local;

/// <summary>
/// A signed-in session against the stand-in and a local engine on it, with its storage, home and one
/// work folder in a temporary directory.
/// </summary>
public sealed class LocalSession : IAsyncDisposable
{
    private readonly HttpClientTransport transport = new();

    private LocalSession(StubServerFixture stub, string root)
    {
        Stub = stub;
        Root = root;
    }

    public StubServerFixture Stub { get; }
    public string Root { get; }
    public string Home => Path.Combine(Root, "home");
    public string Folder => Path.Combine(Root, "work");
    public LocalEnvironment Engine { get; private set; } = null!;
    public Authenticator Auth { get; private set; } = null!;
    public ApiClient Api { get; private set; } = null!;

    public string DeviceId => Engine.State.Device!.Id;

    public static async Task<LocalSession> StartAsync()
    {
        var session = new LocalSession(await StubServerFixture.StartAsync(), Directory.CreateTempSubdirectory("local-").FullName);
        await session.OpenAsync();
        return session;
    }

    private async Task OpenAsync()
    {
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(Folder);
        var server = ServerAddress.FromUserInput(Stub.Address)!;
        Auth = await Stub.SignInAsync(server, transport, Path.Combine(Root, "session"));
        Api = new ApiClient(server, Auth, transport);
        Engine = Create("storage");
        await Engine.StartAsync();
        await Until(() => Engine.State.Link is LinkState.Online && Engine.State.Device is not null);
    }

    /// <summary>An engine of this signed-in session on this computer's one key, keeping its files in <paramref name="storage"/>.</summary>
    public LocalEnvironment Create(string storage)
    {
        var configuration = LocalEnvironment.Configuration.Standard(ServerAddress.FromUserInput(Stub.Address)!, "1.0.0") with
        {
            StorageDirectory = Path.Combine(Root, storage),
            HomeDirectory = Home,
            Sandbox = SandboxDefaults.Standard(Home, Path.Combine(Root, "app")),
        };
        return new LocalEnvironment(configuration, Auth, DeviceKey.LoadOrCreate(new FileDeviceKeyStore(Root, "device-key.bin")),
            new WorkspaceProvisioner(Api), null, null, transport);
    }

    /// <summary>Waits (up to ten seconds) until the engine's state satisfies <paramref name="condition"/>.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited > 10_000) throw new TimeoutException("the engine never reached the expected state");
            await Task.Delay(20);
        }
    }

    /// <summary>The chat line run on this device through the stand-in's hook, as the chat turn would.</summary>
    public Task<string?> RunAsync(string line, string workspaceId = "") =>
        Zenvivia.StubServer.DeviceEndpoints.TryRunAsync(Stub.State, DeviceId, line, workspaceId);

    public async ValueTask DisposeAsync()
    {
        await Engine.DisposeAsync();
        transport.Dispose();
        await Stub.DisposeAsync();
        Directory.Delete(Root, true);
    }
}
