using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Agents;

/// <summary>Values typed into the "changes in an external service" creation form.</summary>
public sealed record GatewayKeyForm
{
    public string? ServiceAccountId { get; init; }
    public string Name { get; init; } = "";
    public string SpendLimit { get; init; } = "50 000";
    public string RequestsPerMinute { get; init; } = "";
    public int? TtlDays { get; init; } = 30;

    /// <summary>Selectable key lifetimes, in display order.</summary>
    public static IReadOnlyList<TtlOption> TtlOptions { get; } =
    [
        new TtlOption(7, "7 дней"),
        new TtlOption(30, "30 дней"),
        new TtlOption(90, "90 дней"),
        new TtlOption(180, "180 дней"),
        new TtlOption(null, "Без срока"),
    ];
}

/// <summary>Rules of the service API: URLs it serves, the request shapes it accepts, and the
/// display helpers built on the same data.</summary>
public static class ApiRules
{
    /// <summary>User credits to the service's internal micro units.</summary>
    public const double MicroPerCredit = 1_000_000;

    // RFC 3986 "pchar" plus "/": the unreserved and sub-delim characters are left alone,
    // everything else — Cyrillic included — is percent-encoded as UTF-8.
    const string PathAllowed = "!$&'()*+,-./:=@_~";

    /// <summary>
    /// Escapes over the UTF-8 bytes, not the chars, so a Cyrillic letter that takes two bytes
    /// becomes two %XX triples. An empty value gives an empty string.
    /// </summary>
    static string PathEscaped(string value)
    {
        // The capacity is only a starting size. Escaping can triple the length, and the builder
        // grows as needed.
        var sb = new StringBuilder(value.Length);
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            // The cast is read only when b is below 128. Otherwise a byte of a multi-byte
            // character would pass as a Latin-1 letter.
            var c = (char)b;
            if (b < 128 && (char.IsAsciiLetterOrDigit(c) || PathAllowed.Contains(c)))
                sb.Append(c);
            else
                sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    /// <summary>URL of the generic turn endpoint of an agent.</summary>
    public static string TurnsUrl(string origin, string agentId) =>
        origin + "/api/v1/agents/" + PathEscaped(agentId) + "/api/turns";

    /// <summary>Runnable example of the generic endpoint. <paramref name="secret"/> is the full
    /// value shown once after creation; until then, a placeholder.</summary>
    public static string Curl(string url, string? secret = null) => string.Join('\n',
        $"curl -X POST '{url}' \\",
        $"  -H 'Authorization: Bearer {secret ?? "<ключ>"}' \\",
        "  -H 'Content-Type: application/json' \\",
        $"  -d '{{\"message\":\"{ExampleMessage}\"}}'");

    /// <summary>The example message of every snippet.</summary>
    public const string ExampleMessage = "Привет! Что нового?";

    /// <summary>URL of an integration, from the platform origin, e.g.
    /// "https://app.example/agents/api/support/complete".</summary>
    public static string GatewayUrl(string? gateway, string slug)
    {
        var origin = (gateway ?? "").TrimmedSpaces().TrimEnd('/');
        // Without a slug the example shows a placeholder name instead of a hole.
        var name = slug.Length == 0 ? "<кодовое имя>" : PathEscaped(slug);
        return origin + "/agents/api/" + name + "/complete";
    }

    /// <summary>Runnable example of an integration request.</summary>
    public static string GatewayExample(string url, string? secret = null) => string.Join('\n',
        $"POST {url}",
        $"Authorization: Bearer {secret ?? "nk_live_…"}",
        "Content-Type: application/json",
        "",
        $"{{\"input\":\"{ExampleMessage}\"}}");

    /// <summary>Confirmation text of a revocation.</summary>
    public static string RevokeText(string name, string prefix) =>
        $"Отозвать ключ «{name}» ({prefix})? Приложения с этим ключом сразу перестанут " +
        "получать ответы агента. Отзыв необратим.";

    /// <summary>Row title part: an integration key is shown by its whole prefix, a generic key
    /// with an ellipsis.</summary>
    public static string Prefix(AgentApiKey key) =>
        key.IsGateway ? key.Prefix : key.Prefix + "…";

    /// <summary>Refusal shown to a user.</summary>
    public static string Refusal(Exception? error, string fallback) =>
        error.HttpStatus() == 403 && ServerRefusal.From(error)?.Code != "agent_forbidden"
            ? "Ключи выпускает администратор организации."
            : AgentFormat.Message(error, fallback);

    /// <summary>Number read from a form field; digits only, a space as thousands sign.</summary>
    static double? OptionalNumber(string text)
    {
        // Every non-digit is dropped, so "50 000" reads as 50000. A sign or decimal separator is
        // dropped as well, so "1,5" reads as 15. A field with no digits gives null.
        var digits = new string(text.Where(AgentText.IsAsciiDigit).ToArray());
        return digits.Length == 0
            ? null
            : double.Parse(digits, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Whole numbers under 9e15 in magnitude, where a double still holds the integer exactly, are
    /// written as a long. The JSON then holds 50000000000 rather than an exponent form. Fractions
    /// and larger values stay doubles.
    /// </summary>
    internal static JsonNode Number(double value) =>
        Math.Abs(value) < 9e15 && Math.Floor(value) == value
            ? JsonValue.Create((long)value)!
            : JsonValue.Create(value)!;

    /// <summary>JSON body of an "external service" key creation — only what differs from the
    /// account defaults: explicit limits, an expiry date and a name.</summary>
    public static JsonObject GatewayForm(GatewayKeyForm values, DateTimeOffset? now = null)
    {
        // A passed now fixes the expiry date for the same input. Otherwise the current UTC time is
        // used.
        var current = now ?? DateTimeOffset.UtcNow;
        // Absent limits and expiry stay in the body as explicit JSON nulls, and a missing account
        // id is sent as an empty string. Example: 50 000 credits give spend_limit_micro
        // 50000000000. A 30-day term from noon UTC gives an expires_at thirty days later at
        // 12:00:00.000Z, in UTC whatever offset now has.
        var body = new JsonObject
        {
            ["service_account_id"] = values.ServiceAccountId ?? "",
            ["spend_limit_micro"] = OptionalNumber(values.SpendLimit) is { } limit
                ? Number(limit * MicroPerCredit)
                : null,
            ["requests_per_minute"] = OptionalNumber(values.RequestsPerMinute) is { } rate
                ? Number(rate)
                : null,
            ["expires_at"] = values.TtlDays is { } days
                ? current.AddDays(days).UtcDateTime
                    .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)
                : null,
        };
        var name = values.Name.TrimmedSpaces();
        // A blank name leaves the field out entirely rather than sending an empty string.
        if (name.Length > 0)
            body["name"] = name;
        return body;
    }

    /// <summary>Credits from micro units: whole credits, rounded down.</summary>
    static string Credits(double micro) =>
        AgentFormat.Number(Math.Floor(micro / MicroPerCredit));

    /// <summary>Spend line of an integration key; null for a generic key.</summary>
    public static string? Spend(AgentApiKey key)
    {
        if (!key.IsGateway) return null;
        // A key without a limit reads "без лимита", and missing spend counts as zero. Credits
        // round down, so 1 999 999 micro shows as 1.
        var limit = key.SpendLimitMicro is { } value ? "из " + Credits(value) + " кр." : "без лимита";
        return "Расход: " + Credits(key.CurrentSpendMicro ?? 0) + " " + limit;
    }

    /// <summary>Expiry line of an integration key; null for a generic key.</summary>
    public static string? Expiry(AgentApiKey key) =>
        !key.IsGateway
            ? null
            : key.ExpiresAt is { } date
                ? "Действует до " + AgentFormat.DateTime(date)
                : "Без срока";

    /// <summary>Single line for an API keys row: prefix, creation date, last use date and the
    /// integration's account, spend and expiry.</summary>
    public static string Meta(AgentApiKey key, IReadOnlyList<ServiceAccount> accounts)
    {
        // Holds nullable strings because Spend and Expiry return null for generic keys. Those
        // entries are dropped at the join.
        var parts = new List<string?>
        {
            Prefix(key),
            "Создан " + AgentFormat.DateTime(key.CreatedAt),
            "Использован " + (key.LastUsedAt is { } used
                ? AgentFormat.DateTime(used)
                : "ещё не использовался"),
        };
        // Only integration keys tied to an account get this part. An id absent from accounts shows
        // "не найден", and with duplicate ids the first match wins.
        if (key is { IsGateway: true, ServiceAccountId: { } account })
        {
            parts.Add("Аккаунт: " + (accounts.FirstOrDefault(item => item.Id == account)?.Name
                                     ?? "не найден"));
        }
        parts.Add(Spend(key));
        parts.Add(Expiry(key));
        return string.Join(" · ", parts.Where(part => part != null));
    }
}
