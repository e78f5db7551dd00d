/*
 * Three cancellable asynchronous reads of the signed-in account for the knowledge section: its
 * user, its feature access and its feature flags.
 */
namespace Zenvivia.Core.Knowledge;

/// <summary>Учётная запись, нужная разделу знаний.</summary>
public interface IKnowledgeAccount
{
    Task<SessionUser> CurrentUserAsync(CancellationToken cancellation = default);
    Task<FeatureAccess> FeatureAccessAsync(CancellationToken cancellation = default);
    Task<FeatureFlags> FeatureFlagsAsync(CancellationToken cancellation = default);
}
