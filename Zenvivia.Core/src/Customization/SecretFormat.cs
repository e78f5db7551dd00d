namespace Zenvivia.Core.Customization;

/// <summary>What a secret field holds, and so how its value is normalised and checked.</summary>
public enum SecretFormat
{
    BitrixWebhook,
    YandexEmail,
    YandexOAuthToken,
    YandexAppPassword,
    YandexTrackerOrganization,
    TelegramBotToken,
    FnsApiKey,
    ConsultantPlusLogin,
    ConsultantPlusPassword,
    CatalogOption,
    GoogleAccess,
    Flag,
    Address,
    Select,
}
