/*
 * Result of RagTree.Summary: the file count, null while any leaf is unknown, and a loading flag.
 */
namespace Zenvivia.Core.Knowledge;

public readonly record struct RagFilesSummary(int? Count, bool IsLoading);
