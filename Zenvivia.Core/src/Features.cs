using System.Text.Json.Nodes;

namespace Zenvivia.Core;

/// <summary>
/// Решение по возможности: доступна ли она. <see cref="Platform"/> и
/// <see cref="Company"/> — составляющие решения; без них берётся итоговое.
/// </summary>
public sealed record FeatureDecision(bool Effective)
{
    /// <summary>
    /// The true defaults hold only for records built directly; Decisions fills both from the entry
    /// or from Effective.
    /// </summary>
    public bool Platform { get; init; } = true;
    public bool Company { get; init; } = true;

    public string? Code { get; init; }
}

/// <summary>
/// Набор решений по возможностям и правам за один ответ. <see cref="None"/> —
/// пустой набор, в котором ничего не доступно.
/// </summary>
public sealed class FeatureAccess
{
    public IReadOnlyDictionary<string, FeatureDecision> Features { get; init; } =
        new Dictionary<string, FeatureDecision>();

    public IReadOnlyDictionary<string, FeatureDecision> Permissions { get; init; } =
        new Dictionary<string, FeatureDecision>();

    public string? OrganizationId { get; init; }

    public static FeatureAccess FromJson(JsonNode? json) => new()
    {
        OrganizationId = Json.NonEmpty(Json.At(json, "organization_id")),
        Features = Decisions(Json.At(json, "features")),
        Permissions = Decisions(Json.At(json, "permissions")),
    };

    private static Dictionary<string, FeatureDecision> Decisions(JsonNode? json)
    {
        // Keys are matched case-sensitively.
        var result = new Dictionary<string, FeatureDecision>(StringComparer.Ordinal);
        // A missing or non-object section yields no decisions, so every check on it returns false.
        if (json is not JsonObject fields)
        {
            return result;
        }
        foreach (var (key, value) in fields)
        {
            var entry = value;
            // Entries without a boolean effective are dropped, so their keys read as unavailable.
            if (Json.Bool(Json.At(entry, "effective")) is not { } effective)
            {
                continue;
            }
            // A missing platform or company part copies the effective value.
            result[key] = new FeatureDecision(effective)
            {
                Platform = Json.Bool(Json.At(entry, "platform")) ?? effective,
                Company = Json.Bool(Json.At(entry, "company")) ?? effective,
                Code = Json.NonEmpty(Json.At(entry, "code")),
            };
        }
        return result;
    }

    public static FeatureAccess None { get; } = new();

    /// <summary>
    /// Only Effective decides; Platform and Company are not consulted, and an unknown key is
    /// unavailable.
    /// </summary>
    public bool IsFeatureAvailable(string key) =>
        Features.TryGetValue(key, out var decision) && decision.Effective;

    public bool IsPermitted(string key) =>
        Permissions.TryGetValue(key, out var decision) && decision.Effective;
}

/// <summary>
/// Глобальные flag-и платформы из <c>/api/v1/unleash/features</c>: имена
/// включённых flag-ов. Решение по конкретной возможности даёт
/// <see cref="FeatureAccess.IsFeatureAvailable"/>.
/// </summary>
public sealed class FeatureFlags
{
    public IReadOnlySet<string> Enabled { get; init; } = new HashSet<string>();

    /// <summary>
    /// Only flags whose enabled is exactly true and whose name is non-empty are kept; repeated
    /// names collapse, and lookups are case-sensitive.
    /// </summary>
    public static FeatureFlags FromJson(JsonNode? json) => new()
    {
        Enabled = Json.Arr(Json.At(json, "features"))
            .Where(flag => Json.Bool(Json.At(flag, "enabled")) == true)
            .Select(flag => Json.NonEmpty(Json.At(flag, "name")))
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal),
    };

    public static FeatureFlags None { get; } = new();

    public bool IsEnabled(string name) => Enabled.Contains(name);
}

/// <summary>
/// Запросы сведений об учётной записи: доступ к возможностям, flag-и платформы
/// и текущий пользователь.
/// </summary>
public sealed class AccountService(ApiClient api)
{
    /// <summary>
    /// Решения по возможностям и правам для текущего пользователя.
    /// </summary>
    public async Task<FeatureAccess> FeatureAccessAsync(CancellationToken cancellation = default) =>
        FeatureAccess.FromJson(await api.SendAsync(
            ApiRequest.Get("/api/v1/me/access"), cancellation).ConfigureAwait(false));

    public async Task<FeatureFlags> FeatureFlagsAsync(CancellationToken cancellation = default) =>
        FeatureFlags.FromJson(await api.SendAsync(
            ApiRequest.Get("/api/v1/unleash/features"), cancellation).ConfigureAwait(false));

    /// <summary>
    /// Throws ApiException.Malformed instead of returning null when the response has no non-empty
    /// id.
    /// </summary>
    public async Task<SessionUser> CurrentUserAsync(CancellationToken cancellation = default)
    {
        var json = await api.SendAsync(ApiRequest.Get("/api/v1/auths/"), cancellation).ConfigureAwait(false);
        return SessionUser.FromJson(json) ?? throw ApiException.Malformed();
    }
}
