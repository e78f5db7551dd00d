using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Agents;

/// <summary>An agent API key as the account lists it — never the secret itself, which the service
/// shows exactly once when the key is issued.</summary>
/// <param name="Id">The key's identifier — what revoking it names.</param>
public sealed record AgentApiKey(string Id)
{
    /// <summary>The operator's label for the key; blank when none was given.</summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// The key's secret without its tail, enough for an operator to tell keys apart. It cannot
    /// authenticate by itself — only the secret the service issues once can.
    /// </summary>
    public string Prefix { get; init; } = "";

    /// <summary>When the service issued the key — <c>null</c> when it was not said.</summary>
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>The last time anything presented the key — <c>null</c> when unused or unsaid.</summary>
    public DateTimeOffset? LastUsedAt { get; init; }

    /// <summary>Whether the key belongs to a gateway rather than the account's own operator
    /// client.</summary>
    public bool IsGateway { get; init; }

    /// <summary>When the key stops being accepted — <c>null</c> when it was not said.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>The service account the key belongs to — <c>null</c> when it was not said.</summary>
    public string? ServiceAccountId { get; init; }

    /// <summary>The most the key may spend before the service refuses it next, in micro units —
    /// <c>null</c> when the service set no ceiling (or said nothing a client could trust).</summary>
    public double? SpendLimitMicro { get; init; }

    /// <summary>What the key has already spent, in the same micro units as
    /// <see cref="SpendLimitMicro"/>, so it is compared against the ceiling directly. <c>null</c>
    /// when the service said nothing a client could trust.</summary>
    public double? CurrentSpendMicro { get; init; }

    /// <summary>Reads a key the way the service wrote it; <c>null</c> without an identifier, since
    /// nothing addressable can be shown.</summary>
    public static AgentApiKey? FromJson(JsonNode? json)
    {
        // Filled keeps only non-blank text, so a whitespace identifier is rejected just like a
        // missing one.
        var id = json.Filled("id");
        if (id is null) return null;
        // Every other field is optional. Text falls back to empty, the gateway flag to false, and
        // times and spend figures to null, so a sparse entry still yields a key.
        return new AgentApiKey(id)
        {
            Name = json.Text("name"),
            Prefix = json.Text("prefix"),
            CreatedAt = json.Time("created_at"),
            LastUsedAt = json.Time("last_used_at"),
            IsGateway = json.Flag("gateway"),
            ExpiresAt = json.Time("expires_at"),
            ServiceAccountId = json.Filled("service_account_id"),
            SpendLimitMicro = json.At("spend_limit_micro").Finite(),
            CurrentSpendMicro = json.At("current_spend_micro").Finite(),
        };
    }
}

/// <summary>A freshly issued key: its public portrait and the secret that authenticates the call —
/// the one moment the service ever speaks the secret.</summary>
public sealed record AgentApiKeySecret(AgentApiKey Key, string Secret);
