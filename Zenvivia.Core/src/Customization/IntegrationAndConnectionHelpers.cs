/*
 * Wraps the integration endpoints of the shared ApiClient and resolves a Yandex account's email
 * over its own HttpClient. Each IntegrationsService call builds an ApiRequest, sends it through
 * Send, and turns the returned JsonNode into a model. A parser that yields null becomes
 * ApiException.Malformed, except for verification, secret-update and list results.
 * YandexAccountService turns transport failures, its own timeout and a missing email into
 * YandexAccountException, while cancellation by the caller still escapes as
 * OperationCanceledException.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

public sealed class IntegrationsService : IIntegrationsService
{
    public static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan CapabilitiesTimeout = TimeSpan.FromSeconds(5);
    private ApiClient api;

    public IntegrationsService(ApiClient api) => this.api = api;

    /// <summary>
    /// Builds per-integration routes from the id segment plus a suffix, e.g. Path(id, "/verify")
    /// gives "/api/v1/mcp_servers/" + ServicePaths.Segment(id) + "/verify".
    /// </summary>
    private static string Path(string id, string suffix = "") =>
        "/api/v1/mcp_servers/" + ServicePaths.Segment(id) + suffix;

    /// <summary>
    /// A response that is not a JSON array throws Malformed; elements the parser maps to null are
    /// dropped by OfType, so the list can be shorter than the array.
    /// </summary>
    private static IReadOnlyList<T> Rows<T>(JsonNode json, Func<JsonNode, T> parse)
        where T : class =>
        json is JsonArray array ? [.. array.Select(parse).OfType<T>()] : throw ApiException.Malformed();

    private async Task<JsonNode> Send(ApiRequest request, CancellationToken cancellation) =>
        await api.SendAsync(request, cancellation).ConfigureAwait(false);

    public async Task<IReadOnlyList<IntegrationCatalogItem>> CatalogAsync(CancellationToken cancellation = default) =>
        Rows(await Send(ApiRequest.Get("/api/v1/mcp_servers/catalog"), cancellation), IntegrationCatalogItem.FromJson);

    public async Task<IReadOnlyList<Integration>> ListAsync(CancellationToken cancellation = default) =>
        Rows(await Send(ApiRequest.Get("/api/v1/mcp_servers/"), cancellation), Integration.FromJson);

    public async Task<bool> IsDurableCreationSupportedAsync(CancellationToken cancellation = default)
    {
        // The linked source caps the probe at CapabilitiesTimeout while still honouring the
        // caller's token.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        limit.CancelAfter(CapabilitiesTimeout);
        try
        {
            var payload = await Send(
                    ApiRequest.Get("/api/v1/mcp_servers/creation-operations/capabilities"),
                    limit.Token);
            // Support needs both version exactly 1 and durable_creation true; a missing or
            // non-true flag compares false against true rather than throwing.
            return Json.Int(Json.At(payload, "version")) == 1 &&
                   Json.Bool(Json.At(payload, "durable_creation")) == true;
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new ApiException(ConnectionFailure.TimedOut);
        }
    }

    /// <summary>
    /// The payload is deep-cloned, so the request gets its own copy and the caller's node is left
    /// as it was.
    /// </summary>
    public async Task<CreatedIntegration> CreateAsync(JsonNode payload, CancellationToken cancellation = default) =>
        CreatedIntegration.FromJson(
                await Send(ApiRequest.Json(HttpMethod.Post, "/api/v1/mcp_servers/", payload.DeepClone()), cancellation)) ??
            throw ApiException.Malformed();

    public async Task<Integration> UpdateAsync(
        string id,
        bool? isEnabled,
        string displayName,
        CancellationToken cancellation = default)
    {
        // Only non-null arguments are written, so the PATCH leaves omitted fields alone; with both
        // null an empty object is sent.
        JsonObject body = new();
        if (isEnabled != null)
        {
            body["enabled"] = isEnabled.Value;
        }

        if (displayName != null)
        {
            body["display_name"] = displayName;
        }

        return Integration.FromJson(
                await Send(ApiRequest.Json(HttpMethod.Patch, Path(id), body), cancellation)) ??
            throw ApiException.Malformed();
    }

    public async Task<SecretUpdateResult> UpdateSecretAsync(
        string id,
        IReadOnlyDictionary<string, string> secret,
        CancellationToken cancellation = default)
    {
        // Each dictionary entry becomes one string property of the nested "secret" object, giving
        // a body such as {"secret": {"token": "..."}}.
        JsonObject values = new();
        foreach (var (key, value) in secret)
        {
            values[key] = value;
        }

        JsonObject body = new() { ["secret"] = values };
        // The parsed result is returned without a null check, unlike the other single-object
        // calls.
        return SecretUpdateResult.FromJson(
            await Send(ApiRequest.Json(HttpMethod.Patch, Path(id, "/secret"), body), cancellation));
    }

    /// <summary>
    /// The response body is awaited but ignored; only a failing send surfaces to the caller.
    /// </summary>
    public async Task DeleteAsync(string id, CancellationToken cancellation = default) =>
        await Send(ApiRequest.Delete(Path(id)), cancellation);

    /// <summary>
    /// Verification is a POST with no body.
    /// </summary>
    public async Task<IntegrationVerification> VerifyAsync(string id, CancellationToken cancellation = default) =>
        IntegrationVerification.FromJson(
            await Send(ApiRequest.Json(HttpMethod.Post, Path(id, "/verify"), null), cancellation));

    public async Task<IReadOnlyList<IntegrationTool>> ToolsAsync(string id, CancellationToken cancellation = default) =>
        Rows(await Send(ApiRequest.Get(Path(id, "/tools")), cancellation), IntegrationTool.FromJson);

    public async Task<IntegrationCard> CardAsync(string id, CancellationToken cancellation = default) =>
        IntegrationCard.FromJson(await Send(ApiRequest.Get(Path(id, "/card")), cancellation)) ??
        throw ApiException.Malformed();

    /// <summary>
    /// Google and Telegram read the same native status route; the caller picks the parser that
    /// matches the integration.
    /// </summary>
    public async Task<GoogleConnectionStatus> GoogleStatusAsync(string id, CancellationToken cancellation = default) =>
        GoogleConnectionStatus.FromJson(
                await Send(ApiRequest.Get(Path(id, "/native/status")), cancellation)) ??
            throw ApiException.Malformed();

    public async Task<TelegramConnectionStatus> TelegramStatusAsync(string id, CancellationToken cancellation = default) =>
        TelegramConnectionStatus.FromJson(
                await Send(ApiRequest.Get(Path(id, "/native/status")), cancellation)) ??
            throw ApiException.Malformed();

    /// <summary>
    /// The step supplies both the last path segment after /telegram/login/ and the JSON body.
    /// </summary>
    public async Task<TelegramConnectionStatus> TelegramLoginAsync(
        string id,
        TelegramLoginStep step,
        CancellationToken cancellation = default) =>
        TelegramConnectionStatus.FromJson(
                await Send(
                        ApiRequest.Json(HttpMethod.Post, Path(id, "/telegram/login/" + step.Path), step.Body),
                        cancellation)) ??
            throw ApiException.Malformed();

    /// <summary>
    /// The own_catalog=true query is sent only when ownCatalog is set; otherwise the request has no
    /// query at all.
    /// </summary>
    public async Task<IReadOnlyList<CorporateConnection>> CorporateConnectionsAsync(
        bool ownCatalog = false,
        CancellationToken cancellation = default) =>
        Rows(
            await Send(
                    new ApiRequest(HttpMethod.Get, "/api/v1/mcp-corporate")
                    {
                        Query = ownCatalog
                            ? new[] { new KeyValuePair<string, string>("own_catalog", "true") }
                            : Array.Empty<KeyValuePair<string, string>>(),
                    },
                    cancellation)
                .ConfigureAwait(false),
            CorporateConnection.FromJson);
}

public sealed class YandexAccountException : Exception
{
    public YandexAccountException() : base("Яндекс не назвал email аккаунта.")
    {
    }
}

public sealed class YandexAccountService : IYandexAccountResolver, IDisposable
{
    private readonly HttpClient client;
    private readonly Uri endpoint;

    public async Task<string> EmailAsync(string token, CancellationToken cancellation = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, endpoint);
        // The OAuth scheme and token are added without header validation, so the token text is
        // sent as given.
        request.Headers.TryAddWithoutValidation("Authorization", "OAuth " + token);
        try
        {
            using var response = await client.SendAsync(request, cancellation).ConfigureAwait(false);
            // Any status other than 200 is rejected, including other 2xx codes and redirects,
            // which the handler does not follow.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new YandexAccountException();
            }

            // A null from Email means neither field held an address, which is reported the same
            // way as a failed request.
            return Email(
                    Json.Parse(
                        await response.Content
                            .ReadAsByteArrayAsync(cancellation)
                            .ConfigureAwait(false))) ??
                throw new YandexAccountException();
        }
        catch (HttpRequestException)
        {
            throw new YandexAccountException();
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new YandexAccountException();
        }
    }

    /// <summary>
    /// Prefers a trimmed default_email; otherwise takes the first emails entry that
    /// JsonSupport.NonBlank accepts, trimmed, and returns null when there is none.
    /// </summary>
    public static string Email(JsonNode info)
    {
        string direct = JsonSupport.NonBlank(Json.At(info, "default_email"))?.Trim();
        return direct ?? Json.Arr(Json.At(info, "emails"))
            .Select(item => JsonSupport.NonBlank(item))
            .OfType<string>()
            .Select(email => email.Trim())
            .FirstOrDefault();
    }

    public void Dispose() => client.Dispose();
    /// <param name="endpoint">The account-info address; without it, <c>ZENVIVIA_YANDEX_INFO_URL</c> when set
    /// (so a run against the stand-in asks the stand-in), else login.yandex.ru.</param>
    public YandexAccountService(Uri? endpoint = null)
    {
        // An explicit endpoint wins; the environment value is used only if it parses as an
        // absolute URI, otherwise the built-in Endpoint applies.
        this.endpoint = endpoint
            ?? (Uri.TryCreate(Environment.GetEnvironmentVariable("ZENVIVIA_YANDEX_INFO_URL"), UriKind.Absolute, out var configured) ? configured : Endpoint);
        // Cookies and automatic redirects are off and each request is bounded by the ten-second
        // Timeout.
        client = new HttpClient(new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false })
        {
            Timeout = Timeout,
        };
    }
    private static readonly Uri Endpoint = new("https://login.yandex.ru/info?format=json");
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
}
