/*
 * Asynchronous operations on a tree of RAG collections: listing per contour, creating under a
 * parent, renaming, moving and deleting, managing a collection's documents, searching and managing
 * access. Every call except listing and search names its collection by string id.
 */
namespace Zenvivia.Core.Knowledge;

/// <summary>RAG-коллекции: дерево, документы, поиск и доступ к папкам.</summary>
public interface IRagCollectionsService
{
    Task<IReadOnlyList<RagCollection>> ListAsync(RagContour contour, CancellationToken cancellation = default);
    /// <summary>
    /// Scope, team and parent are passed as plain strings; the interface sets no rule on which of
    /// them may be empty.
    /// </summary>
    Task<RagCollection> CreateAsync(string name, string description, string scope, string teamId, string parentId, CancellationToken cancellation = default);
    /// <summary>
    /// A null name or description is passed through to the implementation.
    /// </summary>
    Task<RagCollection> UpdateAsync(string collectionId, string? name, string? description, CancellationToken cancellation = default);
    Task<RagCollection> MoveAsync(string collectionId, string newParentId, CancellationToken cancellation = default);
    Task DeleteAsync(string collectionId, CancellationToken cancellation = default);
    Task<IReadOnlyList<RagDocument>> DocumentsAsync(string collectionId, CancellationToken cancellation = default);
    Task<RagUploadReceipt> UploadDocumentAsync(string collectionId, LocalFile file, CancellationToken cancellation = default);
    Task DeleteDocumentAsync(string collectionId, string documentId, CancellationToken cancellation = default);
    /// <summary>
    /// A search runs over the listed collection ids and asks for at most limit hits.
    /// </summary>
    Task<IReadOnlyList<RagSearchHit>> SearchAsync(string query, IReadOnlyList<string> collectionIds, int limit, CancellationToken cancellation = default);
    Task<RagFolderAccess> AccessAsync(string collectionId, CancellationToken cancellation = default);
    Task<RagAccessCandidates> AccessCandidatesAsync(string collectionId, CancellationToken cancellation = default);
    /// <summary>
    /// Grants take a batch of changes at once, while a revoke removes one subject. Both answer with
    /// the folder's access after the change.
    /// </summary>
    Task<RagFolderAccess> GrantAsync(string collectionId, IReadOnlyList<RagGrantChange> changes, CancellationToken cancellation = default);
    Task<RagFolderAccess> RevokeAsync(string collectionId, RagSubjectType subjectType, string subjectId, CancellationToken cancellation = default);
}
