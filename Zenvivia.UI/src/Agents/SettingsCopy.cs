/*
 * Extension methods turn settings tabs and draft questions into Russian display text.
 */
using Zenvivia.Core.Agents;

namespace Zenvivia.UI.Agents;

/// <summary>
/// Подписи вкладок настроек и тексты вопроса о несохранённых изменениях.
/// </summary>
internal static class SettingsCopy
{
    /// <summary>
    /// Any tab besides Settings and Triggers, even an undefined value, shows the runs caption.
    /// </summary>
    public static string Title(this SettingsTab tab) => tab switch
    {
        SettingsTab.Settings => "Настройки",
        SettingsTab.Triggers => "Триггеры",
        _ => "Запуски",
    };

    /// <summary>
    /// Every question other than Leave gets the publishing text.
    /// </summary>
    public static string Message(this DraftQuestion question) => question switch
    {
        DraftQuestion.Leave => "Если выйти без сохранения, изменения настроек агента будут потеряны.",
        _ => "Версия публикуется по сохранённым настройкам: сохраните изменения, чтобы они в неё попали, или отмените их.",
    };
}
