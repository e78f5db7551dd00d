namespace Zenvivia.Core.Customization;

/// What a grant allows.
public enum AccessLevel
{
    Owner,
    Editor,
    Reader,
}

/// The kind of object access is granted to.
public enum AccessResource
{
    Skill,
    WorkflowScenario,
}

/// Who access is granted to.
public enum AccessSubjectKind
{
    User,
    Company,
    Organization,
    Agent,
}

/// Access to skills and scenarios: reading, granting and revoking.
public interface IObjectAccessService
{
    Task<ObjectAccess> AccessAsync(AccessResource resource, string id, CancellationToken cancellation = default);

    Task<AccessCandidates> CandidatesAsync(AccessResource resource, string id, CancellationToken cancellation = default);

    /// <summary>
    /// Grants one change and returns the access that results.
    /// </summary>
    Task<ObjectAccess> GrantAsync(AccessChange change, AccessResource resource, string id, CancellationToken cancellation = default);

    /// <summary>
    /// Several changes in one call. The answer is the access after all of them.
    /// </summary>
    Task<ObjectAccess> GrantBatchAsync(IReadOnlyList<AccessChange> changes, AccessResource resource, string id, CancellationToken cancellation = default);

    /// <summary>
    /// A subject is named by its kind and id together.
    /// </summary>
    Task<ObjectAccess> RevokeAsync(AccessSubjectKind kind, string subjectId, AccessResource resource, string id, CancellationToken cancellation = default);
}
