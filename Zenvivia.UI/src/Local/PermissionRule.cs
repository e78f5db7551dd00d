/*
 * Immutable record pairing an identified rule's effect with the subject it governs.
 */
namespace Zenvivia.UI.Local;

public sealed record PermissionRule(string Id, RuleEffect Effect, RuleSubject Subject);
