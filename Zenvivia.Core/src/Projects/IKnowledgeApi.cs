namespace Zenvivia.Core.Projects;

/// <summary>Knowledge base collections offered to projects.</summary>
public interface IKnowledgeApi
{
    Task<IReadOnlyList<KnowledgeCollection>> CollectionsAsync(CancellationToken cancellation = default);
}
