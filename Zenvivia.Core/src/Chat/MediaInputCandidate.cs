/*
 * Names one file a user may pick as media input, keyed by its file id.
 */
namespace Zenvivia.Core.Chat;

public sealed record MediaInputCandidate(string FileId, string? Label = null)
{
    public string Id => FileId;
}
