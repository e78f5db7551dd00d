/*
 * Describes one secret-entry field and checks what a user types into it. ValidationError first
 * calls Normalized to trim the input and strip known prefixes. It then returns the required
 * message for empty input, or calls IsValid, which picks a pattern or helper check by Format.
 * Options builds the choice list from the control or from a catalog. ResolvedLink picks a help URL
 * from a per-field override, the link's own URL or the product help URL, and keeps it only if it
 * parses as absolute.
 */
using System.Text.RegularExpressions;

namespace Zenvivia.Core.Customization;

/// <summary>A recognized secret-entry field: its format, input control, messages and help link.</summary>
public sealed record SecretField(
    string Key,
    string Label,
    SecretFormat Format,
    SecretControl? Control = null,
    string Placeholder = "",
    bool IsRequired = false,
    bool IsSecure = false,
    string RequiredMessage = "",
    string InvalidMessage = "",
    string? InitialText = null,
    bool InitialFlag = false,
    string? Description = null,
    string? Hint = null,
    SecretLink? Link = null,
    ValueMap<string>? OptionLabels = null,
    bool OnlyIfCatalogLists = false,
    bool IsServiceStep = false,
    string? ServiceName = null,
    string? AccountOfField = null)
{
    /// <summary>
    /// A null Control argument falls back to a plain text control.
    /// </summary>
    public SecretControl Control { get; init; } = Control ?? SecretControl.Text;
    /// <summary>
    /// A null label map becomes an empty one, so the lookups in Options never dereference null.
    /// </summary>
    public ValueMap<string> OptionLabels { get; init; } = OptionLabels ?? ValueMap<string>.Empty;

    /// <summary>The value-map key this field's entry is stored under.</summary>
    public string Id => Key;

    public string Normalized(string value)
    {
        var trimmed = value.Trim();
        // Only two formats strip a prefix: "Bearer  abc" becomes "abc", and "bot123:x" becomes
        // "123:x". "botx" keeps its prefix because no digit follows "bot".
        return Format switch
        {
            SecretFormat.YandexOAuthToken => Customization.Format.Replacing(trimmed, "^(?:OAuth|Bearer)\\s+", "", RegexOptions.IgnoreCase).Trim(),
            SecretFormat.TelegramBotToken => Customization.Format.Replacing(trimmed, "^bot(?=\\d)", "", RegexOptions.IgnoreCase).Trim(),
            _ => trimmed,
        };
    }

    /// <summary>
    /// Expects an already normalized value. Formats not listed accept anything, and CatalogOption
    /// with null options rejects every value.
    /// </summary>
    public bool IsValid(string value, IReadOnlyList<SecretOption>? options = null) => Format switch
    {
        SecretFormat.BitrixWebhook => IsBitrixWebhook(value),
        SecretFormat.YandexEmail => IsYandexEmail(value),
        SecretFormat.YandexOAuthToken => Customization.Format.Matches(value, "^[A-Za-z0-9._-]{20,512}\\z"),
        SecretFormat.YandexAppPassword => Customization.Format.Matches(value, "^[A-Za-z0-9]{8,64}\\z"),
        SecretFormat.YandexTrackerOrganization => Customization.Format.Matches(value, "^[A-Za-z0-9]{1,64}\\z"),
        SecretFormat.TelegramBotToken => Customization.Format.Matches(value, "^\\d{5,}:[A-Za-z0-9_-]{30,}\\z"),
        SecretFormat.FnsApiKey or SecretFormat.ConsultantPlusPassword => Customization.Format.Matches(value, "^\\S{1,256}\\z"),
        SecretFormat.ConsultantPlusLogin => Customization.Format.Matches(value, "^\\S{1,128}\\z"),
        SecretFormat.CatalogOption => (options ?? []).Any(option => option.Value == value),
        SecretFormat.GoogleAccess => value is "read" or "write",
        _ => true,
    };

    public string? ValidationError(string value, IReadOnlyList<SecretOption>? options = null, bool? isRequired = null)
    {
        // Flag fields never report an error, whatever the text.
        if (Format == SecretFormat.Flag) return null;
        var normalized = Normalized(value);
        // The null-coalescing operator binds before the conditional, so an explicit isRequired
        // argument overrides the record's own IsRequired.
        if (normalized.Length == 0) return isRequired ?? IsRequired ? RequiredMessage : null;
        return IsValid(normalized, options) ? null : InvalidMessage;
    }

    /// <summary>Fixed domain options, or the options the catalog lists for this field.</summary>
    public IReadOnlyList<SecretOption> Options(IReadOnlyDictionary<string, IReadOnlyList<string>> catalog)
    {
        if (Control.IsChoice) return Control.Options;
        if (Format != SecretFormat.CatalogOption) return [];
        // A catalog entry under Key wins. Otherwise the label map's keys are used, sorted
        // ordinally for a stable order.
        var values = catalog.TryGetValue(Key, out var fromCatalog)
            ? fromCatalog
            : Enumerable.Order(OptionLabels.Keys, StringComparer.Ordinal).ToList();
        // A value with no label is shown as itself.
        return [.. values.Select(value => new SecretOption(value, OptionLabels.Get(value) ?? value))];
    }

    /// <summary>The registration-form link resolved for the current release: a per-field
    /// override wins, otherwise the link's own <c>Url</c>, then — when <c>UsesHelpUrl</c> —
    /// the product's <c>HelpUrl</c>. A link that resolves to no usable <c>http(s)</c> URL
    /// is not offered at all.</summary>
    public (string Label, Uri Url)? ResolvedLink(IntegrationProduct product)
        => ResolvedLink(product.SecretFieldLinks, product.HelpUrl);

    /// <inheritdoc cref="ResolvedLink(IntegrationProduct)"/>
    public (string Label, Uri Url)? ResolvedLink(IReadOnlyDictionary<string, string> fieldLinks, string? helpUrl)
    {
        if (Link is null) return null;
        var raw = fieldLinks.TryGetValue(Key, out var overridden)
            ? overridden
            : Link.Url ?? (Link.UsesHelpUrl ? helpUrl : null);
        // Relative or unparsable URLs are dropped, as are schemes not starting with "http", so the
        // caller gets null.
        if (raw is null || !Uri.TryCreate(raw, UriKind.Absolute, out var url) || !url.Scheme.StartsWith("http", StringComparison.Ordinal)) return null;
        return (Link.Label, url);
    }

    public static bool IsBitrixWebhook(string value)
    {
        var trimmed = value.Trim();
        // Query, fragment and backslash are rejected before parsing, so the path check below sees
        // the whole URL.
        if (!trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || trimmed.Contains('?') || trimmed.Contains('#') || trimmed.Contains('\\')) return false;
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var url) || url.Host.Length == 0 || url.UserInfo.Length > 0) return false;
        // The path must be /rest/<digits>/<letters-or-digits>, with an optional trailing slash.
        if (!Customization.Format.Matches(url.AbsolutePath, "^/rest/[0-9]+/[a-z0-9]+/?\\z", RegexOptions.IgnoreCase)) return false;
        // Splitting "/rest/12/abc/" gives "rest", "12", "abc", and Skip(1) picks the numeric id.
        var userId = url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Skip(1).FirstOrDefault() ?? "";
        // An id made only of zeros, such as "000", is rejected, while "0012" passes.
        return userId.Any(digit => digit != '0');
    }

    public static bool IsYandexEmail(string value)
    {
        var parts = value.Split('@');
        // Exactly one '@' with text on both sides: "a@b" passes, "a@b@c" yields three parts and
        // fails, and "@b" fails.
        return value.Length <= 254 && !value.Any(char.IsWhiteSpace) && parts.Length == 2 && parts.All(part => part.Length > 0);
    }
}
