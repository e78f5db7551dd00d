using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Screen;

// ClosedReason: the copy built is the one in ClosedApplications.cs.

/// <summary>
/// Text shown to the user in Russian. Every reason without its own case, ClosedSite among them, gets the sentence about a site closed in settings.
/// </summary>
public static class ClosedReasons
{
    /// <summary>
    /// Why a window is off-limits, in a sentence.
    /// </summary>
    public static string Explanation(this ClosedReason reason) => reason switch
    {
        ClosedReason.OwnApplication => "ассистент не управляет самим Нейроключом",
        ClosedReason.SystemSettings => "системные настройки закрыты всегда",
        ClosedReason.SystemSecurity => "системные окна — вход, пароли, разрешения, панель задач и меню «Пуск» — закрыты всегда",
        ClosedReason.PasswordManager => "менеджеры паролей закрыты всегда",
        ClosedReason.Banking => "банковские программы и сайты закрыты всегда",
        ClosedReason.CommandLine => "терминалы закрыты: команды ассистент выполняет сам, в песочнице Нейроключа",
        _ => "этот сайт закрыт в настройках",
    };
}
