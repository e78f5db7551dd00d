namespace Zenvivia.Core.Projects;

/// <summary>Workspaces, their files, commands and services, and runners.</summary>
public interface INeurocodeApi
{
    Task<CodeCapabilities> CapabilitiesAsync(CancellationToken cancellation = default);

    Task<IReadOnlyList<WorkspaceSummary>> WorkspacesAsync(CancellationToken cancellation = default);

    Task<WorkspaceDetail> WorkspaceAsync(string id, CancellationToken cancellation = default);

    Task<Workspace> CreateWorkspaceAsync(WorkspaceForm form, CancellationToken cancellation = default);

    Task<Workspace> UpdateWorkspaceAsync(string id, WorkspacePatch patch, CancellationToken cancellation = default);

    Task DeleteWorkspaceAsync(string id, CancellationToken cancellation = default);

    Task<Workspace> StopWorkspaceAsync(string id, CancellationToken cancellation = default);

    Task<IReadOnlyList<ProjectChat>> ChatsAsync(string workspaceId, int page, CancellationToken cancellation = default);

    Task<IReadOnlyList<WorkspaceTask>> TasksAsync(string workspaceId, CancellationToken cancellation = default);

    Task<WorkspaceResources> ResourcesAsync(string workspaceId, CancellationToken cancellation = default);

    Task<IReadOnlyList<ResourceChoice>> SkillCatalogAsync(CancellationToken cancellation = default);

    Task<IReadOnlyList<ResourceChoice>> ToolsetCatalogAsync(CancellationToken cancellation = default);

    Task<FileTree> TreeAsync(string workspaceId, string path, CancellationToken cancellation = default);

    Task<FilePage> ReadFileAsync(string workspaceId, string path, int offset, int limit, CancellationToken cancellation = default);

    Task WriteFileAsync(string workspaceId, string path, string content, CancellationToken cancellation = default);

    Task<WorkspaceDiff> DiffAsync(string workspaceId, CancellationToken cancellation = default);

    Task<ExecResult> ExecAsync(string workspaceId, string command, string directory, int timeout, CancellationToken cancellation = default);

    Task<IReadOnlyList<ProjectService>> ServicesAsync(string workspaceId, CancellationToken cancellation = default);

    Task<IReadOnlyList<ProjectService>> StartServicesAsync(string workspaceId, string? composeFile, CancellationToken cancellation = default);

    Task StopServicesAsync(string workspaceId, CancellationToken cancellation = default);

    Task<string> ServiceLogsAsync(string workspaceId, string? service, int tail, CancellationToken cancellation = default);

    Task<IReadOnlyList<Runner>> RunnersAsync(CancellationToken cancellation = default);

    Task<Runner> RunnerAsync(string id, CancellationToken cancellation = default);

    Task<Runner> CreateRunnerAsync(RunnerAddressForm form, CancellationToken cancellation = default);

    Task<Runner> CreateRunnerAsync(RunnerSshForm form, CancellationToken cancellation = default);

    Task DeleteRunnerAsync(string id, CancellationToken cancellation = default);

    Task<Runner> CheckRunnerAsync(string id, CancellationToken cancellation = default);

    Task<Runner> ProvisionRunnerAsync(string id, CancellationToken cancellation = default);
}
