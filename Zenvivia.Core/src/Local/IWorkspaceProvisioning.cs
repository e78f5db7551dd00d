namespace Zenvivia.Core.Local;

/// <summary>Creates and deletes the server workspace behind a work folder.</summary>
public interface IWorkspaceProvisioning
{
    Task<string> CreateWorkspaceAsync(string name, string runnerId, CancellationToken cancellation = default);

    Task DeleteWorkspaceAsync(string id, CancellationToken cancellation = default);
}
