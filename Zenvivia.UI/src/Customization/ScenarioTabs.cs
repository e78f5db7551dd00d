namespace Zenvivia.UI.Customization;

/// <summary>Подпись вкладки редактора в свёрнутой строке и списке переполнения.</summary>
internal static class ScenarioTabs
{
    /// <summary>
    /// Any enum value not listed, including ones added later, gets "Настройки". All is ordered by
    /// the enum's numeric values.
    /// </summary>
    public static string Title(this ScenarioTab tab) => tab switch
    {
        ScenarioTab.Schema => "Схема",
        ScenarioTab.Versions => "Версии",
        ScenarioTab.Triggers => "Триггеры",
        ScenarioTab.Runs => "Запуски",
        ScenarioTab.Access => "Доступ",
        _ => "Настройки"
    };

    /// <summary>Порядок вкладок редактора; совпадает со свёрнутой строкой и меню.</summary>
    public static System.Collections.Generic.IReadOnlyList<ScenarioTab> All { get; } =
        System.Enum.GetValues<ScenarioTab>();
}
