namespace Zenvivia.Core.Projects;

/// <summary>Projects: catalogue, detail, chats, files and sharing.</summary>
public interface IProjectsApi
{
    Task<IReadOnlyList<ProjectSummary>> ListAsync(CancellationToken cancellation = default);

    Task<ProjectDetail> DetailAsync(string projectId, CancellationToken cancellation = default);

    Task<Project> CreateAsync(string name, string description, string instructions, CancellationToken cancellation = default);

    Task<Project> UpdateAsync(string projectId, ProjectPatch patch, CancellationToken cancellation = default);

    Task DeleteAsync(string projectId, CancellationToken cancellation = default);

    Task<IReadOnlyList<ProjectChat>> ChatsAsync(string projectId, int page, CancellationToken cancellation = default);

    Task<ProjectFile> AttachFileAsync(string projectId, string fileId, CancellationToken cancellation = default);

    Task DetachFileAsync(string projectId, string fileId, CancellationToken cancellation = default);

    Task<IReadOnlyList<AccessGrant>> AccessAsync(string projectId, CancellationToken cancellation = default);

    Task<AccessCandidates> AccessCandidatesAsync(string projectId, CancellationToken cancellation = default);

    Task<IReadOnlyList<AccessGrant>> GrantAsync(string projectId, AccessChange change, CancellationToken cancellation = default);

    Task<IReadOnlyList<AccessGrant>> GrantBatchAsync(string projectId, IReadOnlyList<AccessChange> changes, CancellationToken cancellation = default);

    Task<IReadOnlyList<AccessGrant>> RevokeAsync(string projectId, AccessSubjectType subjectType, string subjectId, CancellationToken cancellation = default);
}
