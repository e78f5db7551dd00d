/*
 * Summary text paired with a version number; two drafts are equal only when both match.
 */
namespace Zenvivia.UI.Transcriber;

public sealed record SummaryDraft(string Text, long Version);
