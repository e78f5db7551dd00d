namespace Zenvivia.UI.Customization;

/// <summary>The integrations tab's catalog switch: what can be connected, or what is connected.</summary>
internal enum IntegrationCatalog
{
    Available,
    Installed,
}

internal enum IntegrationDetailTab
{
    Settings,
    Skills,
    Agents,
}

/// <summary>The add-integration form's steps: the main fields, then the linked services.</summary>
internal enum IntegrationFormStep
{
    Main,
    Services,
}

/// <summary>Where a Telegram account login stands.</summary>
internal enum TelegramStage
{
    Loading,
    LoadFailed,
    Active,
    Phone,
    Code,
    Password,
    Reauth,
}
