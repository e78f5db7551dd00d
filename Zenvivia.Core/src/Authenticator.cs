namespace Zenvivia.Core;

/// <summary>
/// Owns the login session: signs the person in through the server and refreshes tokens.
/// </summary>
public sealed partial class Authenticator : IAccessTokenProvider
{
    /// <summary>
    /// The session's life is checked with this much left to spare, so a request made with the
    /// token does not reach the server after it has expired.
    /// </summary>
    public static readonly TimeSpan RefreshLeeway = TimeSpan.FromSeconds(60);

    /// <summary>A token rejected sooner than this after it was issued is not refreshed again.</summary>
    internal static readonly TimeSpan MinimumRefreshInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Every read and write of the fields below happens under this gate, and no scope on it spans
    /// an await.
    /// </summary>
    private readonly Lock gate = new();
    private readonly OAuthClient oauth;
    private readonly ISessionStore store;
    private readonly IWebSignInPresenter presenter;
    /// <summary>
    /// An injectable clock; all expiry and age checks use it, and it defaults to UTC.
    /// </summary>
    private readonly Func<DateTimeOffset> now;
    private readonly DeviceSigner? deviceSigner;
    private AuthSession? session;
    private bool isLoaded;
    /// <summary>
    /// This separates "the server refused the session" from a plain sign-out. Both a new sign-in
    /// and a deliberate sign-out clear it.
    /// </summary>
    private bool needsSignIn;
    private bool isSigningIn;
    /// <summary>
    /// This is the one refresh in flight, shared by all callers. Its own finally sets it back to
    /// null.
    /// </summary>
    private Task<AuthSession>? refreshTask;
    private AuthState lastPublished;

    public Authenticator(
        OAuthClient oauth,
        ISessionStore store,
        IWebSignInPresenter presenter,
        Func<DateTimeOffset>? now = null,
        DeviceSigner? deviceSigner = null)
    {
        this.oauth = oauth;
        this.store = store;
        this.presenter = presenter;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.deviceSigner = deviceSigner;
    }

    public event Action<AuthState>? StateChanged;

    public AuthState State
    {
        get { using (gate.EnterScope()) { LoadIfNeeded(); return CurrentState(); } }
    }

    private AuthState CurrentState()
    {
        var current = session;
        return current is null
            ? new AuthState(needsSignIn ? AuthStatus.SignInRequired : AuthStatus.SignedOut)
            : new AuthState(AuthStatus.SignedIn, current.SessionId, current.DeviceId);
    }

    /// <summary>
    /// Tells the listeners, exactly once per change: several threads land here at the same moment
    /// when a session expires, and each of them would otherwise say so again.
    /// </summary>
    private void Publish()
    {
        AuthState state;
        using (gate.EnterScope())
        {
            state = CurrentState();
            if (state == lastPublished)
            {
                return;
            }

            lastPublished = state;
        }

        // The event is raised outside the gate, so handlers never run while other threads wait on
        // it.
        StateChanged?.Invoke(state);
    }

    /// <summary>
    /// What is in storage, collected the first time anyone asks. A copy that cannot be read counts
    /// as none, so signing in again still works.
    /// </summary>
    private void LoadIfNeeded()
    {
        if (isLoaded)
        {
            return;
        }

        try
        {
            session = store.Load();
            // This is set only when the load succeeds. After an IO or access error the next caller
            // tries the store again.
            isLoaded = true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            session = null;
        }

        // The stored state is taken as already known, so it is not announced as a change.
        lastPublished = CurrentState();
    }

    private AuthSession LoadedSession()
    {
        using (gate.EnterScope())
        {
            LoadIfNeeded();
            return session ?? throw new SignedOutException();
        }
    }

    public async Task SignInAsync(CancellationToken cancellation = default)
    {
        using (gate.EnterScope())
        {
            if (isSigningIn)
            {
                throw new SignInException(SignInFailure.AlreadyInProgress);
            }
            // The flag is claimed before any await, so a second call fails at once instead of
            // opening a second listener.
            isSigningIn = true;
        }

        try
        {
            var web = presenter.Begin();
            AuthSession fresh;
            // The listener is disposed before storing, so its port is released whether or not the
            // exchange succeeds.
            await using (web.ConfigureAwait(false))
            {
                var request = oauth.AuthorizationRequest(redirectUri: web.RedirectUri);
                var address = await web.AuthenticateAsync(request.Url, cancellation).ConfigureAwait(false);
                var code = OAuthClient.AuthorizationCode(address, request.State, web.RedirectUri);
                var grant = await oauth.ExchangeAsync(code, request.Pkce.Verifier, cancellation, web.RedirectUri)
                    .ConfigureAwait(false);
                // A new sign-in always starts unbound; BindDevice attaches a device later.
                fresh = AuthSession.From(grant, deviceId: null, now());
            }

            try
            {
                store.Save(fresh);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // The keys cannot be kept, so the session would die with the process and the
                // next start would ask the person to sign in all over again without saying why.
                // What the server just granted is returned before anyone relies on it.
                try
                {
                    // This uses no cancellation, so a caller who gives up does not leave the
                    // granted token alive on the server.
                    await oauth.RevokeAsync(fresh.RefreshToken, CancellationToken.None).ConfigureAwait(false);
                }
                catch (SignInException)
                {
                }

                throw new SignInException(SignInFailure.Storage, inner: error);
            }

            // Memory is updated only after the stored copy is written.
            using (gate.EnterScope())
            {
                session = fresh;
                isLoaded = true;
                needsSignIn = false;
            }

            Publish();
        }
        finally
        {
            using (gate.EnterScope()) { isSigningIn = false; }
        }
    }

    public async Task SignOutAsync()
    {
        // The refreshing in progress is waited out first, or its result would put the session
        // back while the person is already signed out.
        Task<AuthSession>? pending;
        using (gate.EnterScope())
        {
            LoadIfNeeded();
            pending = refreshTask;
        }

        if (pending is not null)
        {
            try
            {
                await pending.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        AuthSession? current;
        using (gate.EnterScope())
        {
            current = session;
            // A deliberate sign-out reports SignedOut, not SignInRequired.
            session = null;
            needsSignIn = false;
        }

        try
        {
            store.Clear();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The person is asking to be signed out, and that is what they get now, whatever
            // becomes of the stored copy.
        }

        // This is announced before revocation, so listeners see the sign-out without waiting on
        // the network.
        Publish();

        if (current is null)
        {
            return;
        }

        try
        {
            await oauth.RevokeAsync(current.RefreshToken).ConfigureAwait(false);
        }
        catch (SignInException)
        {
        }
    }

    public void BindDevice(string id)
    {
        using (gate.EnterScope())
        {
            LoadIfNeeded();
            var current = session ?? throw new SignedOutException();
            // The same id saves and announces nothing.
            if (current.DeviceId == id)
            {
                return;
            }

            var bound = current with { DeviceId = id };
            // The store is written before memory. If Save throws, the old binding stays and the
            // error reaches the caller.
            store.Save(bound);
            session = bound;
        }

        Publish();
    }

    public async Task<string> AccessTokenAsync(CancellationToken cancellation = default)
    {
        var current = LoadedSession();
        // Example: expiry 12:00:00 and now 11:59:30 leave 30 s, under the 60 s leeway, so a
        // refresh starts.
        if (current.AccessTokenExpiresAt - now() > RefreshLeeway)
        {
            return current.AccessToken;
        }

        try
        {
            // Cancellation only stops this caller's wait; the shared refresh carries on for the
            // others.
            return (await RefreshedAsync().WaitAsync(cancellation).ConfigureAwait(false)).AccessToken;
        }
        catch (ApiException)
        {
            // The server is unreachable, but a token that has not yet expired is still better
            // than a failed request.
            using (gate.EnterScope())
            {
                var latest = session;
                // No leeway applies here: the token is used right up to its expiry.
                if (latest is not null && latest.AccessTokenExpiresAt > now())
                {
                    return latest.AccessToken;
                }
            }

            throw;
        }
    }

    public async Task<string> AccessTokenAfterRejectionAsync(
        string rejected,
        CancellationToken cancellation = default)
    {
        var current = LoadedSession();
        if (current.AccessToken != rejected)
        {
            // Someone has already put a new one aside, and asking again would throw it away
            // without us having looked at it.
            return await AccessTokenAsync(cancellation).ConfigureAwait(false);
        }

        // A token refused only seconds after it was issued, with no refresh under way, is not
        // refreshed again: its age is not what the refusal is about.
        bool justIssued;
        using (gate.EnterScope())
        {
            // Example: issued 10:00:00 and rejected 10:00:04 gives 4 s, under 10 s, so it is
            // returned unchanged.
            justIssued = refreshTask is null && now() - current.AccessTokenIssuedAt < MinimumRefreshInterval;
        }

        if (justIssued)
        {
            return rejected;
        }

        return (await RefreshedAsync().WaitAsync(cancellation).ConfigureAwait(false)).AccessToken;
    }

    /// <summary>The refreshing already in progress, or a new one, so that concurrent callers share a single request.</summary>
    private Task<AuthSession> RefreshedAsync()
    {
        using (gate.EnterScope())
        {
            // The task runs on the pool, so its body cannot enter the gate until this assignment
            // is done. Its finally therefore clears the task that was actually stored.
            return refreshTask ??= Task.Run(PerformRefreshAsync);
        }
    }

    private async Task<AuthSession> PerformRefreshAsync()
    {
        try
        {
            AuthSession current;
            using (gate.EnterScope())
            {
                current = session ?? throw new SignedOutException();
            }

            var proof = default(DeviceProof?);
            // Only a session bound to a device sends a proof with the refresh.
            if (current.DeviceId is { } deviceId)
            {
                try
                {
                    // A missing signer is handled like any other failure to build the proof.
                    var signer = deviceSigner ?? throw new InvalidOperationException("Ключ устройства не подключён.");
                    proof = DeviceProof.Create(deviceId, current.RefreshToken, signer, now());
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    // Without the device key the session cannot be refreshed, so the person
                    // has to sign in again.
                    RequireSignIn(current);
                    throw new SignedOutException();
                }
            }

            TokenGrant grant;
            try
            {
                grant = await RequestRefreshAsync(current, proof).ConfigureAwait(false);
            }
            catch (SignInException error) when (error is { Failure: SignInFailure.Rejected, Code: "invalid_grant" })
            {
                // The refresh token is no longer accepted, so the session is gone.
                RequireSignIn(current);
                throw new SignedOutException();
            }
            catch (SignInException error) when (error.Failure == SignInFailure.Connection)
            {
                // Network failures surface as ApiException, which AccessTokenAsync answers with
                // the unexpired token.
                throw new ApiException(error.Connection ?? ConnectionFailure.Unreachable, error);
            }

            AuthSession renewed;
            using (gate.EnterScope())
            {
                var latest = session ?? throw new SignedOutException();
                // Refresh tokens rotate, so a different one means this session has already moved
                // on.
                if (latest.RefreshToken != current.RefreshToken)
                {
                    // Someone has already refreshed while this was on its way.
                    return latest;
                }

                // The latest DeviceId is kept, so a BindDevice made during the request is not
                // lost.
                renewed = AuthSession.From(grant, latest.DeviceId, now());
                session = renewed;
                try
                {
                    store.Save(renewed);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    // The rotated pair is what the server now expects, and it is kept in memory
                    // even when the stored copy cannot be updated.
                }
            }

            Publish();
            return renewed;
        }
        finally
        {
            using (gate.EnterScope()) { refreshTask = null; }
        }
    }

    /// <summary>
    /// Forgets the session the server has just refused, unless someone has signed in again in
    /// the meantime.
    /// </summary>
    private void RequireSignIn(AuthSession rejected)
    {
        using (gate.EnterScope())
        {
            // This also returns when the session is already gone.
            if (session?.RefreshToken != rejected.RefreshToken)
            {
                return;
            }

            session = null;
            needsSignIn = true;
        }

        try
        {
            store.Clear();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }

        Publish();
    }
}
