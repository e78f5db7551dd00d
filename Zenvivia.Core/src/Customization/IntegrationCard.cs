/*
 * Decodes JSON payloads into immutable records for an integration card, a Google connection status
 * and a Telegram account. Each FromJson looks fields up with Json.At and converts them with Json
 * and JsonSupport helpers. It returns null when a required field is missing or has the wrong type,
 * while optional fields fall back to null, empty collections or defaults. IntegrationCard builds
 * its agent and skill sections through one local parser, which drops individual items that fail
 * their own checks instead of rejecting the card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

public sealed record IntegrationCard(IntegrationActions Actions)
{
    public IntegrationSection<IntegrationAgent>? Agents { get; init; }
    public IntegrationSection<IntegrationSkill>? Skills { get; init; }

    /// <summary>Absent (null) when the type exposes no tool categories.</summary>
    public IReadOnlyList<string>? ToolCategories { get; init => field = value is null ? null : Values.List<string>(value); }

    /// <summary>
    /// Defaults to true here, and FromJson also yields true when the settings section has no
    /// boolean "available".
    /// </summary>
    public bool IsSettingsAvailable { get; init; } = true;
    public string? SettingsUnavailableReason { get; init; }
    public DateTimeOffset? AddedAt { get; init; }
    public IntegrationConnector? Connector { get; init; }

    /// <summary>Decodes the card payload; null when the payload is invalid.</summary>
    public static IntegrationCard? FromJson(JsonNode? json)
    {
        var actions = Json.At(json, "actions");
        // All four action flags must be JSON booleans; if any one is missing or not a boolean, the
        // whole card is rejected with null.
        if (Json.Bool(Json.At(actions, "can_rename")) is not { } canRename
            || Json.Bool(Json.At(actions, "can_toggle")) is not { } canToggle
            || Json.Bool(Json.At(actions, "can_delete")) is not { } canDelete
            || Json.Bool(Json.At(actions, "can_verify")) is not { } canVerify)
            return null;

        // The settings section supplies the availability flag, the reason and the tool categories.
        // Tool categories are read from the "value" of the first settings item whose key is
        // "type_tool_categories".
        var settingsSection = Json.At(Json.At(json, "sections"), "settings");
        // Connector is set only when both package and pinned_version are non-blank; if either is
        // absent, Connector stays null.
        var connectorMetadata = Json.At(Json.At(json, "metadata"), "connector");
        // Editable secret fields are read only when can_edit_secret is exactly true; false or
        // absent gives an empty array.
        return new IntegrationCard(new IntegrationActions
        {
            CanRename = canRename,
            CanToggle = canToggle,
            CanDelete = canDelete,
            CanVerify = canVerify,
            EditableSecretFields = Json.Bool(Json.At(actions, "can_edit_secret")) == true
                ? JsonSupport.NonEmptyStrings(Json.At(actions, "editable_secret_fields")) : Array.Empty<string>(),
        })
        {
            // An agent needs an identifier, a string name and a boolean explicit flag; an item
            // lacking any of them returns null and is skipped, not fatal.
            Agents = Section("agents", item =>
            {
                var id = JsonSupport.Identifier(Json.At(item, "id"));
                if (id is null || Json.Str(Json.At(item, "name")) is not { } name
                    || Json.Bool(Json.At(item, "explicit")) is not { } isExplicit) return null;
                return new IntegrationAgent(id, name, isExplicit);
            }),
            Skills = Section("skills", item =>
            {
                // A skill needs only an identifier and a string name.
                var id = JsonSupport.Identifier(Json.At(item, "id"));
                return id is not null && Json.Str(Json.At(item, "name")) is { } name ? new IntegrationSkill(id, name) : null;
            }),
            IsSettingsAvailable = Json.Bool(Json.At(settingsSection, "available")) ?? true,
            SettingsUnavailableReason = JsonSupport.NonBlank(Json.At(settingsSection, "reason")),
            ToolCategories = JsonSupport.Strings(Json.At(
                Json.Arr(Json.At(settingsSection, "items")).FirstOrDefault(item => Json.Str(Json.At(item, "key")) == "type_tool_categories"),
                "value")),
            AddedAt = JsonSupport.Timestamp(Json.At(Json.At(json, "metadata"), "added_at")),
            Connector = JsonSupport.NonBlank(Json.At(connectorMetadata, "package")) is { } package
                && JsonSupport.NonBlank(Json.At(connectorMetadata, "pinned_version")) is { } pinnedVersion
                ? new IntegrationConnector(package, pinnedVersion) : null,
        };

        // Returns null when the section has no boolean "available" or no "items" array. For
        // example, available true with two items, one valid and one without a name, gives a
        // section with one entry, because OfType<T> discards the nulls that parse returns.
        IntegrationSection<T>? Section<T>(string key, Func<JsonNode?, T?> parse)
            where T : class
        {
            var section = Json.At(Json.At(json, "sections"), key);
            if (Json.Bool(Json.At(section, "available")) is not { } available
                || Json.At(section, "items") is not JsonArray items) return null;
            return new IntegrationSection<T>(available, JsonSupport.NonBlank(Json.At(section, "reason")),
                items.Select(parse).OfType<T>().ToValueList());
        }
    }
}

/// <summary>Account/Services only carry meaning when
/// <see cref="IsActive"/> is true; <see cref="AuthorizeUrl"/> only when it's false.</summary>
public sealed record GoogleConnectionStatus(bool IsActive)
{
    public string? Account { get; init; }
    public ValueMap<string> Services { get; init; } = ValueMap<string>.Empty;
    public bool IsSendEnabled { get; init; }
    public Uri? AuthorizeUrl { get; init; }

    public static GoogleConnectionStatus? FromJson(JsonNode? json)
    {
        // State is the only required field; any string other than "active" is treated as inactive.
        if (Json.Str(Json.At(json, "state")) is not { } state) return null;
        var isActive = state == "active";
        // Services keeps only entries whose values are strings. AuthorizeUrl is read only while
        // inactive, so an active status never carries one.
        return new GoogleConnectionStatus(isActive)
        {
            Account = JsonSupport.NonBlank(Json.At(json, "account")),
            Services = Json.Obj(Json.At(json, "services"))
                .Where(pair => Json.Str(pair.Value) is not null)
                .Select(pair => new KeyValuePair<string, string>(pair.Key, Json.Str(pair.Value)!))
                .ToValueMap(),
            IsSendEnabled = Json.Bool(Json.At(json, "send_enabled")) == true,
            AuthorizeUrl = !isActive && JsonSupport.NonBlank(Json.At(json, "authorize_url")) is { } url
                ? CreatedIntegration.WebUrl(url) : null,
        };
    }
}

public sealed record TelegramAccount(string DisplayName, string? Username = null, string? PhoneMasked = null)
{
    public static TelegramAccount? FromJson(JsonNode? json)
    {
        // Any JSON object is accepted, and a missing display_name becomes an empty string rather
        // than a rejection.
        if (!JsonSupport.IsObject(json)) return null;
        return new TelegramAccount(Json.Str(Json.At(json, "display_name")) ?? "",
            JsonSupport.NonBlank(Json.At(json, "username")), JsonSupport.NonBlank(Json.At(json, "phone_masked")));
    }

    /// <summary>Comma-joined, non-empty subset of display name, @username, and masked phone.</summary>
    public string Summary => string.Join(", ", new[] { DisplayName, Username is null ? "" : "@" + Username, PhoneMasked ?? "" }
        .Where(part => part.Length > 0));
}
