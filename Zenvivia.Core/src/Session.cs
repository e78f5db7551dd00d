/*
 * Parses the session response into a SessionUser and its nested Organization. SessionUser.FromJson
 * reads the user fields and passes the "organization" node to Organization.FromJson. Each parser
 * returns null when its id is missing, so a user whose organization can't be read still loads,
 * with Organization null. Absent boolean flags count as false.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core;

/// <summary>
/// Организация пользователя: имя, остаток кредитов и признаки демо и блокировки.
/// </summary>
public sealed record Organization(string Id, string Name, string DisplayName)
{
    public double? CreditsRemaining { get; init; }
    public bool IsDemo { get; init; }
    public bool IsBlocked { get; init; }

    public static Organization? FromJson(JsonNode? json)
    {
        var id = Json.Id(Json.At(json, "id"));
        // DisplayName falls back to "name" when "display_name" is absent or empty, and to "" after
        // that, so both names are always non-null.
        return id is null ? null : new Organization(
            id, Json.Str(Json.At(json, "name")) ?? "",
            Json.NonEmpty(Json.At(json, "display_name")) ?? (Json.Str(Json.At(json, "name")) ?? ""))
        {
            CreditsRemaining = Json.Double(Json.At(json, "credits_remaining")),
            IsDemo = Json.Bool(Json.At(json, "is_demo")) == true,
            IsBlocked = Json.Bool(Json.At(json, "is_blocked")) == true,
        };
    }
}

/// <summary>
/// Текущий пользователь из ответа сессии <c>/api/v1/auths/</c>. Вместе с ним
/// приходят <see cref="Organization"/>, кредиты и признаки маскировки. Поля
/// маскировки опциональны: если ключей нет, маскировка считается выключенной.
/// </summary>
public sealed record SessionUser(string Id, string Email, string Name)
{
    public string Role { get; init; } = "user";
    public string? ProfileImageUrl { get; init; }
    public bool IsAdmin { get; init; }
    public Organization? Organization { get; init; }
    public double? CreditsRemaining { get; init; }
    public bool ChatMaskingEnabled { get; init; }
    public bool MaskingRequired { get; init; }
    public bool CanDisableMasking { get; init; }

    public static SessionUser? FromJson(JsonNode? json)
    {
        // A missing or empty id yields null, which CurrentUserAsync turns into
        // ApiException.Malformed.
        var id = Json.NonEmpty(Json.At(json, "id"));
        return id is null ? null : new SessionUser(
            id, Json.Str(Json.At(json, "email")) ?? "", Json.Str(Json.At(json, "name")) ?? "")
        {
            // When "role" is absent, FromJson sets OrganizationRoles.Student; the "user"
            // initializer only applies to records built directly.
            Role = Json.Str(Json.At(json, "role")) ?? OrganizationRoles.Student,
            ProfileImageUrl = Json.NonEmpty(Json.At(json, "profile_image_url")),
            IsAdmin = Json.Bool(Json.At(json, "is_admin")) == true,
            Organization = Organization.FromJson(Json.At(json, "organization")),
            CreditsRemaining = Json.Double(Json.At(json, "credits_remaining")),
            ChatMaskingEnabled = Json.Bool(Json.At(json, "chat_masking_enabled")) == true,
            MaskingRequired = Json.Bool(Json.At(json, "masking_required"))
                ?? Json.Bool(Json.At(json, "organization_masking_required")) == true,
            CanDisableMasking = Json.Bool(Json.At(json, "can_disable_masking")) == true,
        };
    }
}
