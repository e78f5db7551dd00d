/*
 * Starts the stub server in-process and signs in against it, passing a fresh temporary folder to
 * sign-in. It then builds the CustomizationServices every customization test uses, with the Yandex
 * account lookup pointed at the stub's info endpoint. StartAsync is the only way to get an
 * instance. DisposeAsync closes the HTTP transport, stops the stub and deletes the folder.
 */
using Xunit;
using Zenvivia.Core;
using Zenvivia.Core.Customization;

namespace Zenvivia.Tests.Customization;

/// <summary>The stand-in started in-process and the customization services signed in to it, the Yandex
/// lookup pointed at the stand-in too.</summary>
public sealed class CustomizationSession : IAsyncDisposable
{
    private readonly HttpClientTransport transport = new();
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    private CustomizationSession(StubServerFixture stub) => Stub = stub;

    public StubServerFixture Stub { get; }
    public CustomizationServices Services { get; private set; } = null!;
    public string UserId { get; private set; } = null!;

    public static async Task<CustomizationSession> StartAsync()
    {
        var session = new CustomizationSession(await StubServerFixture.StartAsync());
        var server = ServerAddress.FromUserInput(session.Stub.Address)!;
        var auth = await session.Stub.SignInAsync(server, session.transport, session.folder);
        var api = new ApiClient(server, auth, session.transport);
        // The with expression keeps every service built from api and replaces only Yandex.
        session.Services = new CustomizationServices(api) with { Yandex = new YandexAccountService(new Uri(session.Stub.Address + "/info?format=json")) };
        // The user id is read from the stub's own state, not from the sign-in result.
        session.UserId = (string)session.Stub.State.User["id"]!;
        return session;
    }

    /// <summary>
    /// Gives direct access to the stub's data. Tests that change it hold State.Gate while they do.
    /// </summary>
    public Zenvivia.StubServer.CustomizationStub Data => Stub.State.Customization;

    public async ValueTask DisposeAsync()
    {
        // The transport is disposed first, then the stub is stopped, and last the folder is
        // deleted recursively along with its contents.
        transport.Dispose();
        await Stub.DisposeAsync();
        Directory.Delete(folder, true);
    }
}
