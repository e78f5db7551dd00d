namespace Zenvivia.Core;

/// <summary>Keeps the signed-in session between runs.</summary>
public interface ISessionStore
{
    AuthSession? Load();

    void Save(AuthSession session);

    /// <summary>
    /// After Clear, a later Load has no session to return.
    /// </summary>
    void Clear();
}
