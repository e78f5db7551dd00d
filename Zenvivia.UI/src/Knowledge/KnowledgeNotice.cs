/*
 * Holds one knowledge notice. Success notices get the success tone and every other kind gets the
 * danger tone.
 */
using Zenvivia.Core.Knowledge;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Knowledge;

public sealed record KnowledgeNotice(
    Guid Id,
    KnowledgeNoticeKind Kind,
    string Text)
{
    public KitTone Tone =>
        Kind == KnowledgeNoticeKind.Success ? KitTone.Success : KitTone.Danger;
}
