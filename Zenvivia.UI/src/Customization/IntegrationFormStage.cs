namespace Zenvivia.UI.Customization;

/// <summary> Which of the <see cref="EditIntegrationWindow"/>'s three layers is current — its
/// <see cref="Form"/>, or a provider login <see cref="Google"/>/<see cref="Telegram"/>. </summary>
internal abstract record IntegrationFormStage
{
    /// <summary>
    /// Holds no data, so any two Form stages compare equal as records.
    /// </summary>
    public sealed record Form : IntegrationFormStage;

    public sealed record Google(GoogleConnectionModel Model) : IntegrationFormStage;

    public sealed record Telegram(TelegramLoginModel Model) : IntegrationFormStage;
}

/// <summary>
/// None of these plain keys starts with "secret.", so a Secret path never collides with them.
/// </summary>
internal static class IntegrationFormField
{
    public const string Product = "product";
    public const string Name = "name";
    public const string Url = "url";
    public const string Token = "token";
    public const string Folder = "folder";

    /// <summary> Field path for a hidden output, e.g. <c>secret.oauth</c>. </summary>
    public static string Secret(string key) => "secret." + key;
}
