/*
 * Converts service JSON into client records for integration customization: Telegram connection
 * status, login failures, secret-field update results and corporate connections. Each parser
 * accepts a possibly null JsonNode and reads fields through the Json and JsonSupport helpers. A
 * parser either returns null when its required field is missing or fills absent fields with
 * defaults. During login, TelegramLoginStep supplies the path segment and JSON body for each step,
 * and TelegramLoginFailure turns a failed step's exception into a code, message and retry delay.
 * IntegrationKind holds the kind strings and the capability sets they are checked against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

/// <summary>
/// Live connectivity state of a Telegram integration account.
/// </summary>
public sealed record TelegramConnectionStatus(TelegramState State)
{
    /// <summary>
    /// Declared explicitly with the positional parameter as its initialiser, so the constructor
    /// value is stored here and can still be replaced with an init accessor.
    /// </summary>
    public TelegramState State { get; init; } = State;

    public TelegramAccount? Account { get; init; }

    public string? PasswordHint { get; init; }

    public string? CodeType { get; init; }

    /// <summary>Account is NOT signed in (the login flow must be run).</summary>
    public bool IsAuthorizationRequired => State != TelegramState.Active;

    /// <summary>Parses the status; <c>null</c> without a recognised state.</summary>
    public static TelegramConnectionStatus? FromJson(JsonNode? json)
    {
        var state = RawEnum.Parse<TelegramState>(Json.Str(Json.At(json, "state")));
        // A missing or unrecognised state rejects the whole status, even when account, hint or
        // code type are present.
        if (state == null) return null;
        return new TelegramConnectionStatus(state.Value)
        {
            Account = TelegramAccount.FromJson(Json.At(json, "account")),
            PasswordHint = JsonSupport.NonBlank(Json.At(json, "password_hint")),
            CodeType = JsonSupport.NonBlank(Json.At(json, "code_type")),
        };
    }
}

/// <summary>
/// One step of the multi-step login flow
/// (start phone → confirmation code → account password).
/// </summary>
public abstract record TelegramLoginStep
{
    public sealed record Start(string Phone) : TelegramLoginStep;
    public sealed record Code(string Value) : TelegramLoginStep;
    public sealed record Password(string Value) : TelegramLoginStep;

    /// <summary>
    /// The discard arm sends every step that is neither Start nor Code to "password", so any new
    /// step type must be added here to get its own path.
    /// </summary>
    public string Path => this switch
    {
        Start => "start",
        Code => "code",
        _ => "password",
    };

    /// <summary>JSON body of the step.</summary>
    public JsonObject Body => this switch
    {
        Start s => new JsonObject { ["phone"] = s.Phone },
        Code c => new JsonObject { ["code"] = c.Value },
        Password p => new JsonObject { ["password"] = p.Value },
        _ => new JsonObject(),
    };
}

/// <summary>Parsed error body of a failed login step.</summary>
public sealed record TelegramLoginFailure(
    string? Code = null,
    string? Message = null,
    int? RetryAfter = null)
{
    /// <summary>Generic message for non-service failures.</summary>
    public const string Fallback =
        "Не удалось выполнить шаг входа. Проверьте соединение и попробуйте ещё раз.";

    /// <summary>Builds the failure from a failed login step.</summary>
    public static TelegramLoginFailure FromError(Exception error)
    {
        // An exception with no server error body, such as a connection failure, gives a failure
        // whose fields are all null.
        var body = ServiceErrors.ServerError(error)?.Body;
        if (body == null)
        {
            return new TelegramLoginFailure();
        }
        // An object-shaped detail takes priority over the top-level fields. Its code comes from
        // "code" or else "error". Only connection_not_found gets a message, and this form never
        // carries a retry delay.
        if (Json.At(body, "detail") is JsonObject detail)
        {
            var code = Json.Str(Json.At(detail, "code"))
                       ?? Json.Str(Json.At(detail, "error"));
            return new TelegramLoginFailure(
                code,
                code == "connection_not_found"
                    ? "Подключение не найдено. Удалите интеграцию и подключите заново."
                    : null);
        }
        double? retry = JsonSupport.Number(Json.At(body, "retry_after"));
        // Fractional seconds round up, so 2.1 becomes 3. A value of -1.5 rounds to -1 and is then
        // dropped by the non-negative check below, while -0.5 rounds to 0 and is kept.
        int? retryAfter = retry is { } r ? (int)Math.Ceiling(r) : (int?)null;
        return new TelegramLoginFailure(
            Json.Str(Json.At(body, "error")),
            JsonSupport.NonBlank(Json.At(body, "message")),
            retryAfter is >= 0 ? retryAfter : null);
    }
}

/// <summary>
/// Response of a secret-field update.
/// </summary>
public sealed record SecretUpdateResult(string? CalendarState = null)
{
    /// <summary>
    /// A blank or missing calendar_state is normalised to null rather than an empty string.
    /// </summary>
    public static SecretUpdateResult FromJson(JsonNode? json) =>
        new(JsonSupport.NonBlank(Json.At(json, "calendar_state")));
}

/// <summary>One corporate connection offered for attachment.</summary>
public sealed record CorporateConnection(string Key, string Name, bool IsAvailable = true)
{
    /// <summary>
    /// Identity is the key itself, so two connections with the same key share an Id even if their
    /// names differ.
    /// </summary>
    public string Id => Key;

    public static CorporateConnection? FromJson(JsonNode? json)
    {
        var key = JsonSupport.NonBlank(Json.At(json, "key"));
        // Entries with a blank key are skipped by returning null, since the key is the only
        // required field.
        if (key == null) return null;
        // The display name falls back to the key, and availability defaults to true when the flag
        // is absent or not a boolean.
        return new CorporateConnection(
            key, JsonSupport.NonBlank(Json.At(json, "name")) ?? key,
            Json.Bool(Json.At(json, "available")) ?? true);
    }
}

/// <summary>Fixed integration kinds and the capability sets the client relies on.</summary>
public static class IntegrationKind
{
    public const string CustomHttp = "custom_http";
    public const string Atlassian = "atlassian";
    public const string BitrixBox = "bitrix_box";
    public const string BitrixNative = "bitrix_native";
    public const string BitrixCloud = "bitrix_cloud";
    public const string GoogleWorkspace = "google_workspace";
    public const string GoogleNative = "google_native";
    public const string TelegramNative = "telegram_native";
    public const string TelegramBot = "telegram_bot";
    public const string Yandex360 = "yandex_360";
    public const string YandexNative = "yandex_native";
    public const string YandexTracker = "yandex_tracker";
    public const string YandexSearch = "yandex_search";
    public const string YandexCloud = "yandex_cloud";
    public const string YandexMetrika = "yandex_metrika";
    public const string YandexDirect = "yandex_direct";
    public const string YandexWebmaster = "yandex_webmaster";
    public const string Fns = "fns";
    public const string ConsultantPlus = "consultant_plus";

    /// <summary>Kinds that support multiple connections.</summary>
    public static IReadOnlySet<string> MultiConnection { get; } = new HashSet<string>
    {
        TelegramBot,
        TelegramNative,
    };

    /// <summary>Kinds mapped to the kinds that replace them.</summary>
    public static IReadOnlyDictionary<string, string> SupersededBy { get; } =
        new Dictionary<string, string>
        {
            [BitrixBox] = BitrixNative,
            [GoogleWorkspace] = GoogleNative,
            [Yandex360] = YandexNative,
        };

    /// <summary>OAuth stdio kinds of the Yandex family.</summary>
    public static IReadOnlySet<string> YandexOAuthStdio { get; } = new HashSet<string>
    {
        YandexMetrika,
        YandexDirect,
        YandexWebmaster,
    };

    /// <summary>Kinds with secret fields.</summary>
    public static IReadOnlySet<string> SecretFields { get; } = new HashSet<string>
    {
        BitrixNative,
        GoogleNative,
        TelegramNative,
        YandexNative,
        YandexTracker,
    };
}
