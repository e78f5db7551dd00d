/*
 * Turns server JSON into immutable records: integration types the server can install, integrations
 * already installed, and newly created integrations with an optional authorization link. Each
 * FromJson reads fields through the Json and JsonSupport helpers and returns null when a required
 * value is missing. Optional values get defaults. CreatedIntegration parses the same node through
 * Integration.FromJson, then adds an authorize URL only if it is an absolute https address with a
 * host. Static dictionaries map status and kind codes to Russian display text.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

/// <summary>A catalog entry the server knows how to install.</summary>
public sealed record IntegrationCatalogItem(string Kind, string Transport)
{
    /// <summary>
    /// The backing fields let the init accessors pass incoming lists through Values.List. Both
    /// non-nullable lists start empty, so an entry built without them still exposes empty
    /// collections.
    /// </summary>
    private readonly IReadOnlyList<string> _envKeys = Values.Empty<string>();
    private readonly IReadOnlyList<string> _toolCategories = Values.Empty<string>();
    /// <summary>
    /// Unlike the other two lists, a null value stays null here instead of becoming empty, so
    /// callers can tell an absent list from an empty one.
    /// </summary>
    private readonly IReadOnlyList<string>? _secretFields;

    public IReadOnlyList<string> EnvKeys { get => _envKeys; init => _envKeys = Values.List(value); }
    public bool RequiresUrl { get; init; }
    public IReadOnlyList<string> ToolCategories { get => _toolCategories; init => _toolCategories = Values.List(value); }
    public string? HelpUrl { get; init; }
    public IReadOnlyList<string>? SecretFields
    {
        get => _secretFields;
        init => _secretFields = value is null ? null : Values.List(value);
    }
    /// <summary>
    /// The maps default to ValueMap.Empty, so readers never need a null check, even when the JSON
    /// omits them.
    /// </summary>
    public ValueMap<string> SecretFieldLinks { get; init; } = ValueMap<string>.Empty;
    public ValueMap<string> OauthClients { get; init; } = ValueMap<string>.Empty;
    public ValueMap<IReadOnlyList<string>> SecretFieldOptions { get; init; } = ValueMap<IReadOnlyList<string>>.Empty;
    public string? SecretSource { get; init; }

    /// <summary>
    /// Returns null when kind or transport is missing or blank; every other field is optional.
    /// Missing lists become empty, and requires_url defaults to false. In secret_field_options,
    /// only entries whose value JsonSupport.Strings can read as a string list are kept; the rest
    /// are dropped.
    /// </summary>
    public static IntegrationCatalogItem? FromJson(JsonNode json)
    {
        var kind = JsonSupport.NonBlank(Json.At(json, "kind"));
        var transport = JsonSupport.NonBlank(Json.At(json, "transport"));
        if (kind is null || transport is null) return null;
        return new IntegrationCatalogItem(kind, transport)
        {
            EnvKeys = JsonSupport.Strings(Json.At(json, "env_keys")) ?? Array.Empty<string>(),
            RequiresUrl = Json.Bool(Json.At(json, "requires_url")) ?? false,
            ToolCategories = JsonSupport.Strings(Json.At(json, "tool_categories")) ?? Array.Empty<string>(),
            HelpUrl = JsonSupport.NonBlank(Json.At(json, "help_url")),
            SecretFields = JsonSupport.Strings(Json.At(json, "secret_fields")),
            SecretFieldLinks = StringMap(Json.At(json, "secret_field_links")),
            OauthClients = StringMap(Json.At(json, "oauth_clients")),
            SecretFieldOptions = ValueMaps.ToValueMap(
                Json.Obj(Json.At(json, "secret_field_options"))
                    .Where(pair => JsonSupport.Strings(pair.Value) is not null)
                    .Select(pair => new KeyValuePair<string, IReadOnlyList<string>>(
                        pair.Key, Values.List(JsonSupport.Strings(pair.Value))))),
            SecretSource = JsonSupport.NonBlank(Json.At(json, "secret_source")),
        };
    }

    /// <summary>Keeps the entries of a JSON object whose values are non-blank
    /// strings.</summary>
    internal static ValueMap<string> StringMap(JsonNode? node) =>
        ValueMaps.ToValueMap(Json.Obj(node)
            .Where(pair => JsonSupport.NonBlank(pair.Value) is not null)
            .Select(pair => new KeyValuePair<string, string>(pair.Key, JsonSupport.NonBlank(pair.Value)!)));
}

/// <summary>An installed connection.</summary>
public sealed record Integration(string Id, string Kind)
{
    /// <summary>
    /// These defaults apply only when the record is built directly. FromJson sets every one of them
    /// from the JSON.
    /// </summary>
    public string Transport { get; init; } = "http";
    public string DisplayName { get; init; } = "";
    public bool IsEnabled { get; init; } = true;
    public string Status { get; init; } = "connected";
    public string StatusDetail { get; init; } = "";
    public DateTimeOffset? CreatedAt { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>
    /// Only id is required. The fallbacks differ from the property defaults: a missing transport
    /// becomes "" rather than "http", a missing enabled becomes false rather than true, and a
    /// missing status becomes "" rather than "connected".
    /// </summary>
    public static Integration? FromJson(JsonNode json)
    {
        var id = JsonSupport.Identifier(Json.At(json, "id"));
        if (id is null) return null;
        return new Integration(id, Json.Str(Json.At(json, "kind")) ?? "")
        {
            Transport = Json.Str(Json.At(json, "transport")) ?? "",
            DisplayName = Json.Str(Json.At(json, "display_name")) ?? "",
            IsEnabled = Json.Bool(Json.At(json, "enabled")) ?? false,
            Status = Json.Str(Json.At(json, "status")) ?? "",
            StatusDetail = Json.Str(Json.At(json, "status_detail")) ?? "",
            CreatedAt = JsonSupport.Timestamp(Json.At(json, "created_at")),
            UpdatedAt = JsonSupport.Timestamp(Json.At(json, "updated_at")),
        };
    }

    /// <summary>
    /// This is an exact string match, so "configured", "needs_auth" and the empty status parsed
    /// from JSON without a status all count as not connected.
    /// </summary>
    public bool IsConnected => Status == "connected";

    /// <summary>
    /// An unknown status falls back to the raw code, so "pending" is shown as "pending" and an
    /// empty status as an empty label.
    /// </summary>
    public string StatusLabel => StatusLabels.GetValueOrDefault(Status, Status);

    public static IReadOnlyDictionary<string, string> StatusLabels { get; } =
        new Dictionary<string, string>
        {
            ["configured"] = "Настроена",
            ["connected"] = "Подключена",
            ["error"] = "Ошибка подключения",
            ["needs_auth"] = "Требуется авторизация",
        };

    /// <summary>
    /// Several codes share one label: google_native and google_workspace both show "Google
    /// Workspace", and yandex_360 and yandex_native both show "Яндекс 360".
    /// </summary>
    public static IReadOnlyDictionary<string, string> KindLabels { get; } =
        new Dictionary<string, string>
        {
            ["atlassian"] = "Atlassian",
            ["custom_http"] = "свой MCP-сервер",
            ["google_native"] = "Google Workspace",
            ["google_workspace"] = "Google Workspace",
            ["yandex_360"] = "Яндекс 360",
            ["yandex_native"] = "Яндекс 360",
            ["yandex_search"] = "Яндекс Поиск",
            ["yandex_cloud"] = "Yandex Cloud",
            ["yandex_tracker"] = "Яндекс Трекер",
            ["yandex_metrika"] = "Яндекс Метрика",
            ["yandex_direct"] = "Яндекс Директ",
            ["yandex_webmaster"] = "Яндекс Вебмастер и Wordstat",
            ["telegram_bot"] = "Telegram",
            ["telegram_native"] = "Telegram (аккаунт)",
            ["fns"] = "ФНС: проверка контрагентов",
            ["consultant_plus"] = "КонсультантПлюс",
        };
}

/// <summary>An integration that has just been created, maybe behind an authorize
/// step.</summary>
public sealed record CreatedIntegration(Integration Integration, Uri? AuthorizeUrl = null)
{
    /// <summary>
    /// The integration is parsed from the same node. If it has no id, the whole result is null,
    /// whatever authorize_url holds.
    /// </summary>
    public static CreatedIntegration? FromJson(JsonNode json)
    {
        var integration = Customization.Integration.FromJson(json);
        if (integration is null) return null;
        var url = JsonSupport.NonBlank(Json.At(json, "authorize_url"));
        // An authorize_url that WebUrl rejects is dropped, but the integration is still returned,
        // just without an authorize step.
        return new CreatedIntegration(integration, url is not null ? WebUrl(url) : null);
    }

    /// <summary>
    /// Accepts only absolute https addresses with a non-empty host. An http address fails the
    /// scheme check, and a relative path such as "/auth" fails TryCreate with UriKind.Absolute;
    /// both yield null.
    /// </summary>
    public static Uri? WebUrl(string text) =>
        Uri.TryCreate(text, UriKind.Absolute, out var url) &&
        url.Scheme == Uri.UriSchemeHttps &&
        url.Host.Length > 0 ? url : null;
}
