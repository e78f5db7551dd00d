/*
 * Builds and queries the collection tree shown to the user. Build turns a flat list, which may
 * hold duplicate ids, missing parents or cycles, into sorted trees that the other methods walk.
 * Names sort by Russian culture rules. Below the collection named TranscriptsName, date-named
 * children sort first, newest first. Summary and Filter take document lists keyed by collection
 * id, holding whatever the caller has loaded so far.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Zenvivia.Core.Knowledge;

public static partial class RagTree
{
    public const string TranscriptsName = "Транскрипты встреч";
    public static bool IsTranscripts(string name) => name.Trim() == TranscriptsName;

    /// <summary>
    /// Anchored with \A and \z so the whole name must fit; digits are not range-checked, so
    /// 2024-99-99 also counts as a date.
    /// </summary>
    [GeneratedRegex(@"\A\d{4}-\d{2}-\d{2}\z")]
    private static partial Regex DateName();

    private static bool IsDateName(string name) => DateName().IsMatch(name);

    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Case-insensitive numeric ordering comes first, so "Папка 2" sorts before "Папка 10"; only on
    /// a tie does case decide.
    /// </summary>
    public static int CompareNames(string left, string right)
    {
        var primary = Russian.CompareInfo.Compare(
            left, right, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);
        return primary != 0
            ? primary
            : Russian.CompareInfo.Compare(left, right, CompareOptions.NumericOrdering);
    }

    /// <summary>
    /// Each distinct id appears exactly once. For a cycle A→B→A the leftover pass makes A a root
    /// with B under it, and B's link back to A is dropped because A is already placed.
    /// </summary>
    public static IReadOnlyList<RagTreeNode> Build(IReadOnlyList<RagCollection> collections)
    {
        var allIds = new HashSet<string>(StringComparer.Ordinal);
        var unique = new List<RagCollection>();
        foreach (var collection in collections)
        {
            if (allIds.Add(collection.Id)) unique.Add(collection);
        }

        var childrenByParent = new Dictionary<string, List<RagCollection>>(StringComparer.Ordinal);
        var topLevel = new List<RagCollection>();
        foreach (var collection in unique)
        {
            var parentId = collection.ParentId;
            // A parent id that is missing from the input, or equal to the collection's own id,
            // makes the collection top-level instead of losing it.
            if (parentId is not null && allIds.Contains(parentId) && parentId != collection.Id)
            {
                if (!childrenByParent.TryGetValue(parentId, out var children))
                {
                    childrenByParent[parentId] = children = [];
                }
                children.Add(collection);
            }
            else
            {
                topLevel.Add(collection);
            }
        }

        // Tracks collections already in the tree, so following a parent cycle stops when it
        // returns to an ancestor.
        var placed = new HashSet<string>(StringComparer.Ordinal);
        RagTreeNode Assemble(RagCollection collection, bool transcripts)
        {
            placed.Add(collection.Id);
            // Once inside a transcripts folder the flag stays set, so date sorting applies at
            // every depth below it.
            var inTranscripts = transcripts || IsTranscripts(collection.Name);
            var children = childrenByParent.GetValueOrDefault(collection.Id, [])
                .Where(child => !placed.Contains(child.Id));
            return new RagTreeNode(collection)
            {
                Children = [.. Sorted(children, inTranscripts).Select(child =>
                    Assemble(child, inTranscripts))],
            };
        }

        // Roots themselves never use the date rule; a transcripts root still passes it to its
        // children through Assemble.
        var roots = Sorted(topLevel, false).Select(root => Assemble(root, false)).ToList();
        // Cycles leave records unreachable from any top-level collection; keep them
        // visible as roots.
        roots.AddRange(Sorted(unique, false)
            .Where(collection => !placed.Contains(collection.Id))
            .Select(collection => Assemble(collection, false)));
        return roots;
    }

    /// <summary>
    /// Inside transcripts, two different date names sort by descending ordinal, so 2024-05-02
    /// precedes 2024-04-30, and dates precede other names. Equal dates and pairs of non-dates fall
    /// back to CompareNames, then to the ordinal id, so input order never matters.
    /// </summary>
    private static List<RagCollection> Sorted(IEnumerable<RagCollection> collections, bool transcripts)
    {
        var sorted = collections.ToList();
        sorted.Sort((a, b) =>
        {
            if (transcripts)
            {
                var dateA = IsDateName(a.Name);
                var dateB = IsDateName(b.Name);
                if (dateA && dateB && a.Name != b.Name)
                {
                    return string.CompareOrdinal(b.Name, a.Name);
                }
                if (dateA != dateB)
                {
                    return dateA ? -1 : 1;
                }
            }
            var comparison = CompareNames(a.Name, b.Name);
            return comparison != 0 ? comparison : string.CompareOrdinal(a.Id, b.Id);
        });
        return sorted;
    }

    /// <summary>
    /// Preorder: each node is followed by its descendants, with roots at depth and one more level
    /// per generation.
    /// </summary>
    public static IReadOnlyList<RagFlatNode> Flatten(
        IReadOnlyList<RagTreeNode> roots, int depth = 0)
    {
        var result = new List<RagFlatNode>();
        void Walk(IReadOnlyList<RagTreeNode> nodes, int level)
        {
            foreach (var node in nodes)
            {
                result.Add(new RagFlatNode(node.Collection, level));
                Walk(node.Children, level + 1);
            }
        }
        Walk(roots, depth);
        return result;
    }

    public static IReadOnlyList<string> SubtreeIds(RagTreeNode node) =>
        [node.Id, .. node.Children.SelectMany(SubtreeIds)];

    /// <summary>
    /// Leaf-kind ids at any depth in preorder; other kinds add only their descendants' ids.
    /// </summary>
    public static IReadOnlyList<string> LeafIds(IReadOnlyList<RagTreeNode> roots) =>
        [.. roots.SelectMany(root => (root.Collection.Kind == RagCollectionKind.Leaf
            ? new[] { root.Id }
            : [])
            .Concat(LeafIds(root.Children)))];

    public static RagTreeNode? Find(string id, IReadOnlyList<RagTreeNode> roots)
    {
        foreach (var root in roots)
        {
            if (root.Id == id) return root;
            if (Find(id, root.Children) is { } found) return found;
        }
        return null;
    }

    /// <summary>
    /// Offers only nodes in the moving collection's own top-level tree. It excludes the moving node
    /// and its descendants, so the move cannot form a cycle. It also excludes the current parent
    /// and nodes lacking Manage. An unknown id gives an empty list.
    /// </summary>
    public static IReadOnlyList<RagFlatNode> MoveTargets(
        IReadOnlyList<RagTreeNode> roots, string movingId)
    {
        var owningRoot = roots.FirstOrDefault(
            candidate => Find(movingId, [candidate]) is not null);
        if (owningRoot is null || Find(movingId, [owningRoot]) is not { } moving)
        {
            return [];
        }
        var blocked = SubtreeIds(moving).ToHashSet(StringComparer.Ordinal);
        return Flatten([owningRoot])
            .Where(node => !blocked.Contains(node.Id) &&
                           node.Id != moving.Collection.ParentId &&
                           node.Collection.Capabilities.Manage)
            .ToList();
    }

    /// <summary>
    /// A leaf counts its loaded documents and other kinds count zero. A leaf absent from documents
    /// makes its count null, and null spreads upward: children counted 3 and unknown give null.
    /// IsLoading is set if any leaf below is in loading.
    /// </summary>
    public static RagFilesSummary Summary(
        RagTreeNode node,
        IReadOnlyDictionary<string, IReadOnlyList<RagDocument>> documents,
        IReadOnlySet<string> loading)
    {
        var leaf = node.Collection.Kind == RagCollectionKind.Leaf;
        int? files = leaf
            ? documents.TryGetValue(node.Id, out var loaded) ? loaded.Count : null
            : 0;
        var isLoading = leaf && loading.Contains(node.Id);
        foreach (var child in node.Children)
        {
            var summary = Summary(child, documents, loading);
            files = files is int first && summary.Count is int second
                ? first + second
                : (int?)null;
            isLoading |= summary.IsLoading;
        }
        return new RagFilesSummary(files, isLoading);
    }

    /// <summary>
    /// The query is trimmed and lowercased, then matched as a substring. An empty or whitespace
    /// query returns the roots unchanged.
    /// </summary>
    public static IReadOnlyList<RagTreeNode> Filter(
        IReadOnlyList<RagTreeNode> roots,
        string query,
        IReadOnlyDictionary<string, IReadOnlyList<RagDocument>>? documents = null,
        RagSearchMatches? matches = null)
    {
        var needle = Normalized(query);
        if (needle.Length == 0) return roots;

        bool Match(string? value) =>
            value is not null && Normalized(value).Contains(needle, StringComparison.Ordinal);

        RagTreeNode? Filtered(RagTreeNode node)
        {
            var collection = node.Collection;
            // A collection matching by its own fields or a search hit is kept whole, with its
            // children unfiltered.
            if (Match(collection.Name) || Match(collection.Description) || Match(collection.Path) ||
                matches?.CollectionIds.Contains(collection.Id) == true)
            {
                return node;
            }

            // Otherwise the node is rebuilt with only its surviving children. It is kept if any of
            // its loaded documents matches, or if any child survives.
            var children = node.Children.Select(Filtered).OfType<RagTreeNode>().ToList();
            var loaded = documents?.TryGetValue(collection.Id, out var entries) == true
                ? entries : Array.Empty<RagDocument>();
            var fileMatch = loaded.Any(document =>
                new[] { document.Name, document.Id, document.FormatHint, document.MetadataName }
                    .Any(Match) ||
                matches?.DocumentIds.Contains(document.Id) == true);
            return fileMatch || children.Count > 0 ? new RagTreeNode(collection) { Children = children } : null;
        }

        return roots.Select(Filtered).OfType<RagTreeNode>().ToList();
    }

    /// <summary>
    /// Russian-culture lowercasing gives case-insensitive matching for both Cyrillic and Latin
    /// letters.
    /// </summary>
    private static string Normalized(string value) => value.Trim().ToLower(Russian);
}
