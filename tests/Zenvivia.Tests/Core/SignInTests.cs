/*
 * Runs sign-in and token handling against an in-process server from StubServerFixture, with a full
 * sign-in in InitializeAsync before each test. The Authenticator gets a file-backed session store
 * in a temp folder, a loopback presenter whose browser just fetches the sign-in page in the
 * background, and a clock read from a field that tests can move forward. The tests then check the
 * stored session, a callback listener not blocked by a silent connection, one renewal after tokens
 * are rejected, revocation on sign-out, the licence gate on writes, and account reads.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Xunit;
using Zenvivia.Core;

namespace Zenvivia.Tests.Core;

/// <summary>Sign-in, token renewal, sign-out, licence and account against the stand-in server.</summary>
public sealed class SignInTests : IAsyncLifetime
{
    private readonly StubServerFixture stub = new();
    private readonly HttpClientTransport transport = new();
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The authenticator reads time from this field, so a test can advance it.
    /// </summary>
    private DateTimeOffset clock = DateTimeOffset.UtcNow;
    private ServerAddress server = null!;
    private FileSessionStore store = null!;
    private Authenticator auth = null!;

    public async ValueTask InitializeAsync()
    {
        await stub.InitializeAsync();
        server = ServerAddress.FromUserInput(stub.Address)!;
        store = new FileSessionStore(folder, server);
        // Browser only issues the GET; the callback reaches the listener through the page's
        // redirect.
        auth = new Authenticator(new OAuthClient(server, transport), store, new LoopbackSignInPresenter(Browser), () => clock);
        await auth.SignInAsync(TestContext.Current.CancellationToken);
    }

    /// <summary>What the browser stand-in does: fetch the page and follow its redirect to the loopback listener.</summary>
    private static void Browser(Uri page) => _ = Task.Run(async () =>
    {
        using var browser = new HttpClient();
        await browser.GetAsync(page);
    });

    public async ValueTask DisposeAsync()
    {
        transport.Dispose();
        await stub.DisposeAsync();
        Directory.Delete(folder, true);
    }

    [Fact]
    public void SignInEndsSignedInWithTheSessionStored()
    {
        Assert.Equal(AuthStatus.SignedIn, auth.State.Status);
        Assert.NotNull(new FileSessionStore(folder, server).Load());
    }

    [Fact]
    public async Task AConnectionThatSendsNothingDoesNotHoldUpTheCallback()
    {
        // Begins a loopback sign-in whose browser does nothing, so the test opens both connections
        // itself.
        await using var signIn = new LoopbackSignInPresenter(_ => { }).Begin();
        using var silent = new TcpClient();
        // An open connection that never sends a request sits on the callback port first.
        await silent.ConnectAsync(IPAddress.Loopback, new Uri(signIn.RedirectUri).Port, TestContext.Current.CancellationToken);
        _ = Task.Run(async () =>
        {
            using var browser = new HttpClient();
            await browser.GetAsync(signIn.RedirectUri + "?code=x&state=y");
        });
        // The 20-second cap turns a stuck listener into a failed test instead of a hang.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(TestContext.Current.CancellationToken);
        limit.CancelAfter(TimeSpan.FromSeconds(20));
        // The callback still arrives through the second connection despite the silent one.
        var callback = await signIn.AuthenticateAsync(new Uri("http://127.0.0.1/"), limit.Token);
        Assert.Equal("/oauth/callback", callback.AbsolutePath);
    }

    [Fact]
    public async Task RejectedTokenIsRenewedOnceAndTheCallGoesThrough()
    {
        var before = store.Load()!.RefreshToken;
        // Clearing the server's access tokens under its lock makes the next call be rejected,
        // which forces a renewal.
        lock (stub.State.Gate) stub.State.AccessTokens.Clear();
        clock += TimeSpan.FromSeconds(30);
        var user = await new AccountService(new ApiClient(server, auth, transport)).CurrentUserAsync(TestContext.Current.CancellationToken);
        Assert.False(string.IsNullOrEmpty(user.Id));
        // A changed stored refresh token shows the renewal replaced it.
        Assert.NotEqual(before, store.Load()!.RefreshToken);
    }

    [Fact]
    public async Task SignOutRevokesTheRefreshToken()
    {
        var refresh = store.Load()!.RefreshToken;
        await auth.SignOutAsync();
        Assert.Equal(AuthStatus.SignedOut, auth.State.Status);
        // A fresh client refreshing with the old token is refused with invalid_grant.
        var refused = await Assert.ThrowsAsync<SignInException>(() => new OAuthClient(server, transport).RefreshAsync(refresh));
        Assert.Equal("invalid_grant", refused.Code);
    }

    [Fact]
    public async Task WithoutALicenceWritesAreRefusedAndReadsGoThrough()
    {
        // The standard setup over a new in-memory licence store yields a status that does not
        // allow work.
        var status = await LicenseSetup.Standard(new MemoryLicenseStore()).Runtime(server, transport).RefreshAsync(() => clock, TestContext.Current.CancellationToken);
        Assert.False(status.AllowsWork);
        var api = new ApiClient(server, auth, transport, new LicenseGate { AllowsWork = status.AllowsWork });
        var refusal = await Assert.ThrowsAsync<ApiException>(() => api.SendAsync(ApiRequest.Json(HttpMethod.Post, "/api/v1/chats/new")));
        // The gate refuses the write with status 451 and its own refusal code, while the GET below
        // still goes through.
        Assert.Equal((451, LicenseGate.RefusalCode), (refusal.Server!.Status, refusal.Server.Code));
        Assert.NotNull(await api.SendAsync(ApiRequest.Get("/api/v1/auths/"), TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task AccountReadsFeaturesAndUser()
    {
        var account = new AccountService(new ApiClient(server, auth, transport));
        var access = await account.FeatureAccessAsync(TestContext.Current.CancellationToken);
        var flags = await account.FeatureFlagsAsync(TestContext.Current.CancellationToken);
        var user = await account.CurrentUserAsync(TestContext.Current.CancellationToken);
        Assert.True(access.IsFeatureAvailable("transcriber"));
        Assert.True(flags.IsEnabled("agents"));
        Assert.False(string.IsNullOrEmpty(user.Email));
    }
}
