using System.Net.Http;
using Zenvivia.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Zenvivia.StubServer;

namespace Zenvivia.Tests;

/// <summary>
/// The stand-in server started in-process on a free loopback port, addressed as
/// <c>http://localhost:PORT</c> (the client takes plain http for localhost only). Use it as a class
/// fixture, or <c>await using var server = await StubServerFixture.StartAsync();</c>.
/// </summary>
public sealed class StubServerFixture : IAsyncLifetime
{
    private readonly WebApplication app;

    public StubServerFixture() : this(null)
    {
    }

    private StubServerFixture(string? dataFile)
        => app = StubServer.StubServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"], dataFile);

    public static async Task<StubServerFixture> StartAsync(string? dataFile = null)
    {
        var server = new StubServerFixture(dataFile);
        await server.InitializeAsync();
        return server;
    }

    public Uri Uri { get; private set; } = null!;

    public string Address => Uri.ToString().TrimEnd('/');

    public StubState State => app.Services.GetRequiredService<StubState>();

    public async ValueTask InitializeAsync()
    {
        await app.StartAsync();
        Uri = new UriBuilder(app.Urls.First(url => url.StartsWith("http:", StringComparison.Ordinal))) { Host = "localhost" }.Uri;
    }

    /// <summary>
    /// Signs in to the stand-in as the app does, the browser stand-in fetching the sign-in page so its
    /// redirect reaches the loopback listener; the session is stored in the folder.
    /// </summary>
    public async Task<Authenticator> SignInAsync(ServerAddress server, IHttpTransport transport, string folder)
    {
        var auth = new Authenticator(new OAuthClient(server, transport), new FileSessionStore(folder, server), new LoopbackSignInPresenter(page => _ = Task.Run(async () =>
        {
            using var browser = new HttpClient();
            await browser.GetAsync(page);
        })), () => DateTimeOffset.UtcNow);
        await auth.SignInAsync();
        return auth;
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
