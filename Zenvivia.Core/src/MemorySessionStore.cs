namespace Zenvivia.Core;

/// <summary>Keeps the session in memory only, for as long as the process lives.</summary>
public sealed class MemorySessionStore : ISessionStore
{
    /// <summary>
    /// Load never throws, so the storage-failure paths in Authenticator are never taken with this
    /// store.
    /// </summary>
    private AuthSession? session;

    public MemorySessionStore(AuthSession? session = null)
    {
        this.session = session;
    }

    public AuthSession? Load() => session;

    public void Save(AuthSession session)
    {
        this.session = session;
    }

    public void Clear()
    {
        session = null;
    }
}
