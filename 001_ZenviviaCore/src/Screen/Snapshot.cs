using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Screen;

/// <summary>
/// Why a window stays closed off to the assistant.
/// </summary>
public enum ClosedReason
{
    /// <summary>
    /// The safety list — system settings, password managers, banking, security prompts.
    /// </summary>
    Built_in,

    /// <summary>
    /// The user shut it off.
    /// </summary>
    UserClosed,

    /// <summary>
    /// The assistant does not master its own application.
    /// </summary>
    OwnApplication,

    /// <summary>
    /// System settings are always closed.
    /// </summary>
    SystemSettings,

    /// <summary>
    /// A sign-in, a permissions prompt, or another security window is always closed.
    /// </summary>
    SystemSecurity,

    /// <summary>
    /// A window that says who is using the machine — a sign-in or a session picker — is always closed, whoever owns it.
    /// </summary>
    Authentication,

    /// <summary>
    /// A password manager is always closed.
    /// </summary>
    PasswordManager,

    /// <summary>
    /// A banking program or site is always closed.
    /// </summary>
    Banking,

    /// <summary>
    /// A terminal is always closed — the assistant runs commands itself.
    /// </summary>
    CommandLine,
}

/// <summary>
/// Text shown to the user in Russian. Every reason without its own case, including Built_in,
/// UserClosed and Authentication, gets the sentence about a site closed in settings.
/// </summary>
public static class ClosedReasons
{
    /// <summary>
    /// Why a window is off-limits, in a sentence.
    /// </summary>
    public static string Explanation(this ClosedReason reason) => reason switch
    {
        ClosedReason.OwnApplication => "ассистент не управляет самим Квазаром",
        ClosedReason.SystemSettings => "системные настройки закрыты всегда",
        ClosedReason.SystemSecurity => "системные окна — вход, пароли, разрешения, панель задач и меню «Пуск» — закрыты всегда",
        ClosedReason.PasswordManager => "менеджеры паролей закрыты всегда",
        ClosedReason.Banking => "банковские программы и сайты закрыты всегда",
        ClosedReason.CommandLine => "терминалы закрыты: команды ассистент выполняет сам, в песочнице Квазара",
        _ => "этот сайт закрыт в настройках",
    };
}
