/*
 * Defines the asynchronous contract for account integrations. It covers reading the catalog and
 * the account's connections, creating one from a raw JSON payload, changing the enabled flag or
 * name, replacing secrets, verifying, and listing tools. Google and Telegram each have their own
 * status calls, and Telegram also has login steps.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

/// Account integrations: the catalog, connections, secrets, checks and logins.
public interface IIntegrationsService
{
    Task<IReadOnlyList<IntegrationCatalogItem>> CatalogAsync(CancellationToken cancellation = default);

    Task<IReadOnlyList<Integration>> ListAsync(CancellationToken cancellation = default);

    Task<bool> IsDurableCreationSupportedAsync(CancellationToken cancellation = default);

    /// <summary>
    /// The payload is an untyped JsonNode, so this signature places no check on its shape.
    /// </summary>
    Task<CreatedIntegration> CreateAsync(JsonNode payload, CancellationToken cancellation = default);

    /// <summary>
    /// Both optional arguments default to null, so a call can name only one of them.
    /// </summary>
    Task<Integration> UpdateAsync(string id, bool? isEnabled = null, string? displayName = null, CancellationToken cancellation = default);

    Task<SecretUpdateResult> UpdateSecretAsync(string id, IReadOnlyDictionary<string, string> secret, CancellationToken cancellation = default);

    Task DeleteAsync(string id, CancellationToken cancellation = default);

    Task<IntegrationVerification> VerifyAsync(string id, CancellationToken cancellation = default);

    Task<IReadOnlyList<IntegrationTool>> ToolsAsync(string id, CancellationToken cancellation = default);

    Task<IntegrationCard> CardAsync(string id, CancellationToken cancellation = default);

    Task<GoogleConnectionStatus> GoogleStatusAsync(string id, CancellationToken cancellation = default);

    Task<TelegramConnectionStatus> TelegramStatusAsync(string id, CancellationToken cancellation = default);

    /// <summary>
    /// Login advances one step per call and answers with the resulting connection status.
    /// </summary>
    Task<TelegramConnectionStatus> TelegramLoginAsync(string id, TelegramLoginStep step, CancellationToken cancellation = default);

    Task<IReadOnlyList<CorporateConnection>> CorporateConnectionsAsync(bool ownCatalog = false, CancellationToken cancellation = default);
}
