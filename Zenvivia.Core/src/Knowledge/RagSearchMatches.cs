/*
 * Holds the collection and document ids found by a search as ordinal, case-sensitive sets. They
 * are built from id lists or from search hits, and a hit's null ids are skipped. Equality compares
 * set contents, ignoring order and duplicates. The hash combines only the two set sizes, so equal
 * instances always hash alike.
 */
using System.Linq;

namespace Zenvivia.Core.Knowledge;

public sealed class RagSearchMatches(
    IEnumerable<string>? collectionIds = null,
    IEnumerable<string>? documentIds = null
) : IEquatable<RagSearchMatches>
{
    public RagSearchMatches(IReadOnlyList<RagSearchHit> hits) : this(
        hits.Select(hit => hit.CollectionId).OfType<string>(),
        hits.Select(hit => hit.DocumentId).OfType<string>()) { }

    public IReadOnlySet<string> CollectionIds { get; } =
        (collectionIds ?? []).ToHashSet(StringComparer.Ordinal);
    public IReadOnlySet<string> DocumentIds { get; } =
        (documentIds ?? []).ToHashSet(StringComparer.Ordinal);

    public bool Equals(RagSearchMatches? other)
    {
        return other is not null &&
               CollectionIds.SetEquals(other.CollectionIds) &&
               DocumentIds.SetEquals(other.DocumentIds);
    }

    public override bool Equals(object? obj) => Equals(obj as RagSearchMatches);
    public override int GetHashCode() => HashCode.Combine(CollectionIds.Count, DocumentIds.Count);
}
