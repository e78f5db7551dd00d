/*
 * Rejects ids that are empty, contain '/', or are "." or "..", so each id stays a single path
 * segment.
 */
namespace Zenvivia.Core.Customization;

public static class ServicePaths
{
    public static string Segment(string id)
    {
        var invalid = id.Length == 0 || id.Contains('/') || id == "." || id == "..";
        return invalid ? throw new Chat.InvalidIdentifierException() : id;
    }
}
