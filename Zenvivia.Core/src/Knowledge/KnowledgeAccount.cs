/*
 * Passes the current-user, feature-access and feature-flag calls straight to the injected
 * AccountService with the same cancellation token, adding no logic.
 */
namespace Zenvivia.Core.Knowledge;

public sealed class KnowledgeAccount(AccountService account) : IKnowledgeAccount
{
    public Task<SessionUser> CurrentUserAsync(CancellationToken cancellation = default) =>
        account.CurrentUserAsync(cancellation);

    public Task<FeatureAccess> FeatureAccessAsync(CancellationToken cancellation = default) =>
        account.FeatureAccessAsync(cancellation);

    public Task<FeatureFlags> FeatureFlagsAsync(CancellationToken cancellation = default) =>
        account.FeatureFlagsAsync(cancellation);
}
