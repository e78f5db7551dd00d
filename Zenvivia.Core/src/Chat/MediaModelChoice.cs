/*
 * One model choice offered by a media pause, with an id, a label and a kind that defaults to
 * empty.
 */
namespace Zenvivia.Core.Chat;

public sealed record MediaModelChoice(string Id, string Label)
{
    public string Kind { get; init; } = "";
}
